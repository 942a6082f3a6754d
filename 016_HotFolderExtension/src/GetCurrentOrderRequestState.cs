/*
 * Maps GetCurrentOrderRequest to the workflow. GetRequestType names the type it handles, and
 * Execute ignores the request object and returns the result of GetCurrentOrder.
 */
using JalbeNix.ServiceRegistry;
using System;

namespace HotFolderExtension
{
    class GetCurrentOrderRequestState : IRequestState
    {
        IQLinkConnectService m_Workflow;

        public GetCurrentOrderRequestState(IQLinkConnectService workflow)
        {
            m_Workflow = workflow;
        }
        public object Execute(object obj)
        {
            return m_Workflow.GetCurrentOrder();
        }

        public Type GetRequestType()
        {
            return typeof(GetCurrentOrderRequest);
        }
    }
}

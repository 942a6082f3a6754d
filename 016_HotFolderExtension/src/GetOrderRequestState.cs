/*
 * Maps GetOrderRequest to the workflow. GetRequestType names the type it handles, and Execute
 * casts with as, so a mismatched object reaches GetOrder as null.
 */
using JalbeNix.ServiceRegistry;
using System;

namespace HotFolderExtension
{
    class GetOrderRequestState : IRequestState
    {
        IQLinkConnectService m_Workflow;

        public GetOrderRequestState(IQLinkConnectService workflow)
        {
            m_Workflow = workflow;
        }
        public object Execute(object obj)
        {
            return m_Workflow.GetOrder(obj as GetOrderRequest);
        }

        public Type GetRequestType()
        {
            return typeof(GetOrderRequest);
        }
    }
}

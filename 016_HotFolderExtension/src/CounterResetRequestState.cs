/*
 * Adapts CounterResetRequest to the workflow. GetRequestType reports the type it handles. Execute
 * casts the object with as, so any other type reaches ResetCounters as null.
 */
using JalbeNix.ServiceRegistry;
using System;

namespace HotFolderExtension
{
    class CounterResetRequestState : IRequestState
    {
        IQLinkConnectService m_Workflow;

        public CounterResetRequestState(IQLinkConnectService workflow)
        {
            m_Workflow = workflow;
        }
        public object Execute(object obj)
        {
            return m_Workflow.ResetCounters(obj as CounterResetRequest);
        }

        public Type GetRequestType()
        {
            return typeof(CounterResetRequest);
        }
    }
}

/*
 * Maps JobLoadRequest to the workflow. GetRequestType names the type it handles, and Execute casts
 * with as, so a mismatched object reaches LoadJob as null.
 */
using JalbeNix.ServiceRegistry;
using System;

namespace HotFolderExtension
{
    class JobLoadRequestState : IRequestState
    {
        IQLinkConnectService m_Workflow;

        public JobLoadRequestState(IQLinkConnectService workflow)
        {
            m_Workflow = workflow;
        }
        public object Execute(object obj)
        {
            return m_Workflow.LoadJob(obj as JobLoadRequest);
        }

        public Type GetRequestType()
        {
            return typeof(JobLoadRequest);
        }
    }
}

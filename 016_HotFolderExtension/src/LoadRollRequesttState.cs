/*
 * Maps LoadRollRequest to the workflow. GetRequestType names the type it handles, and Execute
 * casts with as, so a mismatched object reaches LoadRoll as null.
 */
using JalbeNix.ServiceRegistry;
using System;

namespace HotFolderExtension
{
    class LoadRollRequesttState : IRequestState
    {
        IQLinkConnectService m_Workflow;

        public LoadRollRequesttState(IQLinkConnectService workflow)
        {
            m_Workflow = workflow;
        }
        public object Execute(object obj)
        {
            return m_Workflow.LoadRoll(obj as LoadRollRequest);
        }

        public Type GetRequestType()
        {
            return typeof(LoadRollRequest);
        }
    }
}

/*
 * Maps LaneChangeRequest to the workflow. GetRequestType names the type it handles, and Execute
 * casts with as, so a mismatched object reaches ChangeLanes as null.
 */
using JalbeNix.ServiceRegistry;
using System;

namespace HotFolderExtension
{
    class LaneChangeRequestState : IRequestState
    {
        IQLinkConnectService m_Workflow;

        public LaneChangeRequestState(IQLinkConnectService workflow)
        {
            m_Workflow = workflow;
        }
        public object Execute(object obj)
        {
            return m_Workflow.ChangeLanes(obj as LaneChangeRequest);
        }

        public Type GetRequestType()
        {
            return typeof(LaneChangeRequest);
        }
    }
}

/*
 * Maps RepeatChangeRequest to the workflow. GetRequestType names the type it handles, and Execute
 * casts with as, so a mismatched object reaches ChangeRepeat as null.
 */
using JalbeNix.ServiceRegistry;
using System;

namespace HotFolderExtension
{
    class RepeatChangeRequestState : IRequestState
    {
        IQLinkConnectService m_Workflow;

        public RepeatChangeRequestState(IQLinkConnectService workflow)
        {
            m_Workflow = workflow;
        }
        public object Execute(object obj)
        {
            return m_Workflow.ChangeRepeat(obj as RepeatChangeRequest);
        }

        public Type GetRequestType()
        {
            return typeof(RepeatChangeRequest);
        }
    }
}

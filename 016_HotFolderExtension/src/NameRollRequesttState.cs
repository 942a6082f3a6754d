/*
 * Maps NameRollRequest to the workflow. GetRequestType names the type it handles, and Execute
 * casts with as, so a mismatched object reaches NameRoll as null.
 */
using JalbeNix.ServiceRegistry;
using System;

namespace HotFolderExtension
{
    class NameRollRequesttState : IRequestState
    {
        IQLinkConnectService m_Workflow;

        public NameRollRequesttState(IQLinkConnectService workflow)
        {
            m_Workflow = workflow;
        }
        public object Execute(object obj)
        {
            return m_Workflow.NameRoll(obj as NameRollRequest);
        }

        public Type GetRequestType()
        {
            return typeof(NameRollRequest);
        }
    }
}

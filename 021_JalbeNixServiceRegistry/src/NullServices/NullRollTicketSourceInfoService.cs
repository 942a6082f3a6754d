/*
 * Roll ticket source service with no sources. It calls Register on itself when constructed; add,
 * edit and can-add checks all return false and removal does nothing. Validate alone returns true.
 */
using System;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry.NullServices
{
    public class NullRollTicketSourceInfoService : IQLinkRollTicketSourceService
    {
        public NullRollTicketSourceInfoService()
        {
            this.Register();
        }

        /// <summary>
        /// No local press is ever reported.
        /// </summary>
        public bool HasLocalPress => false;
        public ServiceType ServiceType => ServiceType.QLinkRollTicketService;

        /// <summary>
        /// Added and Removed are never raised, since nothing can be added or removed.
        /// </summary>
        public event Action<IRollTicketSourceInfo> Added;
        public event Action<IRollTicketSourceInfo> Removed;

        public bool Add(IRollTicketSourceInfo info)
        {
            return false;
        }

        public bool CanAdd(IRollTicketSourceInfo info)
        {
            return false;
        }

        public bool CanAdd(string path, string name, SourceKind kind, bool isLocalPress)
        {
            return false;
        }

        public bool Edit(IRollTicketSourceInfo oldInfo, IRollTicketSourceInfo newInfo)
        {
            return false;
        }

        public IRollTicketSourceInfo[] GetAllSourceInfos()
        {
            // Returns the shared empty array rather than null, so callers can enumerate it without
            // a null check.
            return Array.Empty<IRollTicketSourceInfo>();
        }

        public void Remove(IRollTicketSourceInfo info)
        {

        }

        /// <summary>
        /// Reports any input as valid, even though CanAdd and Add refuse everything.
        /// </summary>
        public bool Validate(string path, string name, SourceKind kind, bool isLocalPress)
        {
            return true;
        }
    }
}

/*
 * Manages the registered roll ticket sources. Add, Edit and Remove change the set, Added and
 * Removed report those changes, and CanAdd and Validate check a candidate first.
 */
using System;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry
{
    public interface IQLinkRollTicketSourceService : IService
    {
        event Action<IRollTicketSourceInfo> Added;

        event Action<IRollTicketSourceInfo> Removed;

        bool HasLocalPress { get; }

        IRollTicketSourceInfo[] GetAllSourceInfos();

        bool Add(IRollTicketSourceInfo info);

        bool CanAdd(IRollTicketSourceInfo info);

        /// <summary>
        /// This overload checks raw fields instead of a built info object; Validate takes the same
        /// four parameters.
        /// </summary>
        bool CanAdd(string path, string name, SourceKind kind, bool isLocalPress);

        bool Edit(IRollTicketSourceInfo oldInfo, IRollTicketSourceInfo newInfo);

        void Remove(IRollTicketSourceInfo info);

        bool Validate(string path, string name, SourceKind kind, bool isLocalPress);
    }
}

namespace JalbeNix.ServiceRegistry
{
    using TubeContracts.Configuration;
    using TubeContracts.Enums;

    /// <summary>
    /// Manages information about available files for de-unification.
    /// </summary>
    public interface IRollTicketSourceInfoService : IService
    {
        /// <summary>
        /// Raised when a source info is added or removed, for listeners that keep their own view of
        /// the list.
        /// </summary>
        event System.Action<IRollTicketSourceInfo> Added;

        event System.Action<IRollTicketSourceInfo> Removed;

        /// <summary>
        /// Gets getting the value to know if any local source was already used.
        /// </summary>
        bool HasLocalPress { get; }

        /// <summary>
        /// getting all source infos
        /// </summary>
        IRollTicketSourceInfo[] GetAllSourceInfos();

        /// <summary>
        /// adding information about a new source
        /// </summary>
        bool Add(IRollTicketSourceInfo info);

        /// <summary>
        /// checks whether the information can be added
        /// </summary>
        bool CanAdd(IRollTicketSourceInfo info);

        /// <summary>
        /// checks whether the information can be added
        /// </summary>
        bool CanAdd(string path, string name, SourceKind kind, bool isLocalPress);

        /// <summary>
        /// editing existing information about a source
        /// </summary>
        bool Edit(IRollTicketSourceInfo oldInfo, IRollTicketSourceInfo newInfo);

        /// <summary>
        /// removing information about a source
        /// </summary>
        void Remove(IRollTicketSourceInfo info);

        /// <summary>
        /// validates the new path and fills an error message if necessary
        /// </summary>
        bool Validate(string path, string name, SourceKind kind, bool isLocalPress);
    }
}

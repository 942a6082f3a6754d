namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Directory and StorageType decide where a configuration file is written.
    /// </summary>
    public interface IStorageEventArgs
    {
        /// <summary>
        /// The Account specific directory, configurations are stored within.
        /// </summary>
        string Directory { get; }

        /// <summary>
        /// Job, Order, Roll, System
        /// configurations are stored in different records regarding to their file name and storage type
        /// </summary>
        StoreIn StorageType { get; }
    }
}

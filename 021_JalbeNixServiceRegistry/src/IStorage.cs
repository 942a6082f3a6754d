namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Describes a external structure or the configuration event.
    /// E.g. the JobID, the StorageType, the Directory to store the stuff.
    /// </summary>
    public interface IStorage
    {
        /// <summary>
        /// if this storage is not valid, e.g no article was selected, this returns false.
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// the event describing the storage
        /// the information is used to determine where the storage file will be written
        /// </summary>
        IStorageEventArgs Info { get; }

        /// <summary>
        /// serializes an object to an xml file in the storage
        /// </summary>
        void Save(string fileName, object toStore);

        /// <summary>
        /// Loads an object of type T from an xml file in the storage
        /// </summary>
        T Load<T>(string fileName, params object[] ctorArgs) where T : class;

        /// <summary>
        /// packs the object into a storage delivered with the event
        /// throws the exception if the fileName already exists within the storage
        /// </summary>
        void Save(object toStore);

        /// <summary>
        /// Loads an object of type t from the xml file in the storage
        /// throws the exception if the fileName doesn't exist within the storage
        /// </summary>
        object Load(System.Type t, params object[] ctorArgs);
    }
}

namespace TubeContracts.IO;

/// <summary>
/// Each instance is passed to subscribers along side a reference to the IStorage object to properly implement
/// serialization rules... e.g have different instances with similar entities (QLink/Camera)
/// </summary>
public interface IStorageEventArgs
{
    /// <summary>
    /// Folder that holds the files of this storage.
    /// </summary>
    string Directory { get; } // think of... c:\applications\neuter\defect_5x3_NoSplice

    StoreIn StorageType { get; }
}

using System;

namespace TubeContracts.IO;

/// <summary>
/// Each instance coordinates all serializable parts stored in a folder.
/// This includes a validity flag, backup / archiving, version checks ...
/// </summary>
public interface IStorage
{
    /// <summary>
    /// False when the folder holds no usable data.
    /// </summary>
    bool IsValid { get; }

    IStorageEventArgs Info { get; }

    /// <summary>
    /// fileName is relative to the storage folder.
    /// </summary>
    void Save(string fileName, object toStore);

    /// <summary>
    /// Load is the factory method of IStorage.
    /// It will create an instance by deserialization if the constructor argument is not supplied.
    /// Otherwise, it will find a matching contructor and values will not be loaded from file.
    /// </summary>
    T Load<T>(string fileName, params object[] ctorArgs) where T : class;

    //Save with base logging functionality.
    void Save(object toStore);

    //Load with base logging functionality.
    object Load(Type t, params object[] ctorArgs);
}

using System;

namespace TubeContracts.IO;

/// <summary>
/// Base of all storable primitives which are written and read from/to Non-XML-Serializable binary streams.
/// Allows a consisten handling and allows for individual upgrades in the future.
/// </summary>
public interface IBinaryBase
{
    /// <summary>
    /// Version shall be incremented independently for every serialized delegate type declared.
    /// A number of delegate types in this library share the same base enumeration of instance identifying variables.
    /// Those find the Version property in the common base.
    /// </summary>
    short Version { get; set; }

    /// <summary>
    ///  For arrays or complex instances (e.g. byte[] or the result type of IReferenceValueStore&lt;string>.Map(...)
    ///  use false and read/write them in your own way.
    /// </summary>
    bool IsFixedSize { get; }

    /// <summary>
    /// This size returns the number of bytes a serialized instance requires. Will make saving/loading
    /// a lot more efficient since the size is needed to be hardcoded in there.
    /// </summary>
    int StorageSize { get; }
}

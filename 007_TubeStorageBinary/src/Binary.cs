using System;

namespace TubeStorage.Binary
{
    /// <summary>
    /// Base type for binary-stored objects
    /// </summary>
    public interface IBinaryBase
    {
        /// <summary>
        /// The serialized version of this file
        /// </summary>
        short Version { get; set; }

        /// <summary>
        /// TRUE if this type is a fixed-size-type
        /// </summary>
        bool IsFixedSize { get; }

        /// <summary>
        /// The storage size of this instance
        /// </summary>
        int StorageSize { get; }
    }

    /// <summary>
    /// Implemented by a class that can copy its state from another instance
    /// </summary>
    public interface IAssignable
    {
        /// <summary>
        /// Assigns this instance from another instance
        /// </summary>
        /// <param name="from">The instance to copy from</param>
        void AssignFrom(IAssignable from);
    }
}

using System;

namespace TubeContracts.IO;

/// <summary>
/// Copies values in place instead of creating a new object.
/// </summary>
public interface IAssignable  // used to be in TubeContracts.Pattern
{
    /// <summary>
    /// Real Copy operation, used in place of magic ICloneable.Clone().
    /// </summary>
    /// <param name="from">
    /// Source object with identical or reduced information that can be copied to this.
    /// </param>
    void AssignFrom(IAssignable from);
}

using System;

namespace JalbeNix.RollMap
{
    /// <summary>
    /// What the previous/next search of the roll map looks at.
    /// </summary>
    [Flags]
    public enum DefectSearchTypes
    {
        Defects = 1,
        Events = 2,
        All = Defects | Events,
    }
}

namespace TubeContracts.Enums
{
    /// <summary>
    /// Size class of the defects of a lane, from none to large.
    /// </summary>
    public enum LaneDefectSize
    {
        None = 0,
        Small = 1,
        Medium = 2,
        Large = 3,

        // Other names callers use.
        NoneOrNotSet = None,
        Undefined = None,
        S = Small,
        SmallDefect = Small,
        UpTo99P = Small,
        Major = Large,
    }
}

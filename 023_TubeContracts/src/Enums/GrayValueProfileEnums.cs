namespace TubeContracts.Enums
{
    /// <summary>Which channel of a gray value profile is filtered and searched for edges.</summary>
    public enum GrayValueProfileChannelIndex
    {
        Gray,
        Red,
        Green,
        Blue,
    }

    /// <summary>Filter over a gray value profile before the edge search; NoFilter names None.</summary>
    public enum GrayValueProfileFilterType
    {
        None = 0,
        NoFilter = None,
        Average,
        Gauss,
    }

    /// <summary>How an edge position is refined below one pixel.</summary>
    public enum GrayValueProfilePreciseEdgeDetectionMethod
    {
        Centroid,
        LocalMaximumOfGradient,
    }
}

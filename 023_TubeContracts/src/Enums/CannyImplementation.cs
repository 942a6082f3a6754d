namespace TubeContracts.Enums
{
    /// <summary>
    /// Which edge detection the inspection uses.
    /// </summary>
    public enum CannyImplementation
    {
        Original,
        Optimized,
        OtsuThreshold,
    }
}

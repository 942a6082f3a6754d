namespace TubeContracts.Imaging
{
    /// <summary>
    /// A variable-data region found by the reference validation.
    /// </summary>
    public interface IVDPRegion
    {
    }
}

namespace TubeContracts.Helpers
{
    /// <summary>
    /// Waste information of the defect shown by the glow manager.
    /// </summary>
    public interface IWasteInfo
    {
    }
}

namespace TubeContracts.Inspection.Buffers
{
    /// <summary>
    /// A buffer holding a snapshot of the camera ring buffer (the rows of one repeat).
    /// </summary>
    public interface IExclusiveNativeSnapshotBuffer : IExclusiveNativeBuffer
    {
    }
}

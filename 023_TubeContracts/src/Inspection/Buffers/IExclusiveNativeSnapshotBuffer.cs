namespace TubeContracts.Inspection.Buffers
{
    /// <summary>
    /// A buffer holding a snapshot of the camera ring buffer (the rows of one repeat).
    /// </summary>
    public interface IExclusiveNativeSnapshotBuffer : IExclusiveNativeBuffer
    {
        /// <summary>Copies the rectangle of the snapshot to dest (rows packed by its width).</summary>
        void GetRectangle(System.Drawing.Rectangle rect, System.IntPtr dest);
    }
}

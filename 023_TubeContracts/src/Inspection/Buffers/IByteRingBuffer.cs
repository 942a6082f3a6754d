namespace TubeContracts.Inspection.Buffers
{
    /// <summary>
    /// A ring of bytes written on and on; data is addressed by its running write position and
    /// stays readable until it is overwritten one capacity later.
    /// </summary>
    public interface IByteRingBuffer
    {
        int Capacity { get; }

        /// <summary>The running position the next write starts at.</summary>
        long WritePosition { get; }

        long Write(byte[] data, int offset, int count);

        void Read(long position, byte[] buffer, int offset, int count);
    }
}

namespace JalbeNix.Controller.Contracts
{
    /// <summary>
    /// Works out the timing values the I/O controller accepts.
    /// </summary>
    public interface ITimingsCalculator
    {
        /// <summary>The flash delay the controller accepts nearest to the given microseconds.</summary>
        System.TimeSpan GetValidFlashDelay(int microns);

        /// <summary>The flash duration the controller accepts for the given microseconds.</summary>
        System.TimeSpan GetValidInputDurations(int microns);

        /// <summary>The flash duration step nearest to the given microseconds.</summary>
        System.TimeSpan GetNearestFlashDuration(int microns);
    }

    /// <summary>
    /// Timing registers of the I/O controller.
    /// </summary>
    public enum TimeRegister
    {
    }

    /// <summary>
    /// Connection to the I/O controller's FPGA.
    /// </summary>
    public interface ICachedFPGACommunication
    {
    }

    /// <summary>
    /// Raw byte channel to an I2C device.
    /// </summary>
    public interface II2CWriter
    {
        void Write(byte[] data);

        /// <summary>Returns false when nothing could be read.</summary>
        bool Read(out byte[] data, int count);
    }
}

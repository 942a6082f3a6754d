namespace Brilato.Core
{
    /// <summary>
    /// The capture mode held in tsProductionData.CaptureOnly: 0 is normal inspection, 2 a
    /// recording that sends no inspection tasks (LineCounterQueue).
    /// </summary>
    public enum CaptureState
    {
        /// <summary>Live image only: the stripes are released at once, nothing is copied or inspected.</summary>
        LiveNoInspection = 1,

        /// <summary>Machine recording with inspection online: only the time stamps feed the statistics.</summary>
        MachineRecordingInspectionOnline = 3,
    }
}

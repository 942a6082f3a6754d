namespace JalbeNix.Vision.Enums
{
    /// <summary>
    /// The camera family a driver serves.
    /// </summary>
    public enum DeviceType
    {
        MV,
        Ueye
    }

    /// <summary>
    /// What a reported camera error comes from. The names in pairs are the same kind as seen by
    /// the driver, the camera service and the status window's sample data.
    /// </summary>
    public enum CameraErrorType
    {
        DriverError,
        CaptureError,
        DeviceStatusError,
        RequestError = CaptureError,
        DeviceIssue = DeviceStatusError,
        FrameGrabber = DriverError,
        Camera = CaptureError,
        Status = DeviceStatusError
    }

    /// <summary>
    /// Ordered: Info &lt; Warning &lt; Error. Normal is the name the status window lists as
    /// information.
    /// </summary>
    public enum CameraErrorSeverity
    {
        Info,
        Warning,
        Error,
        Normal = Info
    }

    /// <summary>
    /// Worst level seen since the last reset: one above the CameraErrorSeverity that caused it.
    /// </summary>
    public enum CameraStatusErrorLevel
    {
        Normal,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Outcome of waiting for one image stripe.
    /// </summary>
    public enum AcquisitionResult
    {
        Normal,
        Overflow_Acquired,
        FrameIssue,
        DeviceError
    }

    /// <summary>
    /// What a loaded camera is used for.
    /// </summary>
    public enum DeviceUsage
    {
        StripeCamera,
        TraversingCamera
    }

    /// <summary>
    /// Connection state a device reports when it changes.
    /// </summary>
    public enum DeviceStatus
    {
        Absent,
        Present,
        Initializing,
        Unreachable,
        PowerDown
    }
}

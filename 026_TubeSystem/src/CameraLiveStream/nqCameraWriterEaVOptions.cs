namespace TubeSystem.CameraLiveStream
{
    /// <summary>
    /// Which frames the camera stream writer records, by the sync LED code seen in them (0 means
    /// EaV or undefined, i.e. no code).
    /// </summary>
    public enum nqCameraWriterEaVOptions
    {
        /// <summary>Every frame.</summary>
        cwoEaVRecordNotEavOrUndefinedOrAll = 0,
        /// <summary>Frames with any LED code.</summary>
        cwoEaVRecordWithAnyLedCode,
        /// <summary>Frames with an LED code that is in error.</summary>
        cwoEaVRecordWithBadLedCodeOnly,
        /// <summary>Frames with an LED code that is not in error.</summary>
        cwoEaVRecordWithGoodLedCodeOnly,
    }
}

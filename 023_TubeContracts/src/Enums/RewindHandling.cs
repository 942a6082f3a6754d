namespace TubeContracts.Enums
{
    /// <summary>
    /// How the web runs past the target: forward only, in reverse, or the pharma mode that
    /// reverses to the defect.
    /// </summary>
    public enum RewindHandling
    {
        Normal,
        None = Normal,
        Reverse,
        Pharma,
        PharmaReverseEnabled = Pharma,
        ForwardOnlyPlusRewinder,
        Separate,
        BallWinder,
        Angle60,
        Angle60DoubleWinder
    }

    /// <summary>
    /// How defects are put out on the I/O pins.
    /// </summary>
    public enum DefectSignalOutputMethod
    {
        Undefined,
        Defect,
        FourLanes,
        Dynamic4Lanes = FourLanes,
        SixLanes,
        Force6Lanes = SixLanes,
        TenLanes,
        DigitalIoMethod,
        END500_OldSerialMethod,
        LaneNumberDecimalEncoded,
        LaneNumberInBinary,
        OccupyingAllLanes,
        RipMethod
    }
}

namespace TubeContracts.Inspection
{
    /// <summary>
    /// Outcome of adding one scanned code during a validation run.
    /// </summary>
    public enum VDPAddResult
    {
        Success,
        UnknownCode,
        ReadTooOften,
        Unknown, // not validated (defect areas that hold no code)

        // The names the validation database gives the same outcomes.
        GoodFirst = Success,
        BadResult = UnknownCode,
        AlreadyExists = ReadTooOften
    }
}

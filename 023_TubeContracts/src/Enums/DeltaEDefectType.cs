namespace TubeContracts.Enums
{
    /// <summary>
    /// Result code of a delta E check; Ok and NoDefects name the same good result as NoError.
    /// </summary>
    public enum DeltaEDefectType
    {
        NoError = 0,
        Ok = NoError,
        NoDefects = NoError,
        /// <summary>The colour difference of the zone to its reference is above the tolerance.</summary>
        OutOfTolerance = 1,
    }
}

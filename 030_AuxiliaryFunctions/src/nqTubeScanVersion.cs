namespace AuxiliaryFunctions
{
    /// <summary>
    /// The program's version, as compiled into TubeScan.exe.
    /// </summary>
    public static class nqTubeScanVersion
    {
        public static string TubeScanVersion => TubeScanVersionStruct.TubeScanVersion;
    }
}

/// <summary>
/// Holds compile-time string constants for the build's version, branch and related metadata. Being
/// const, their values are inlined wherever code in the assembly reads them.
/// </summary>
internal struct TubeScanVersionStruct
{
    internal const string TubeScanVersion = "7.5.99.0";
    internal const string TubeScanVersionExtension = "";
    internal const string GitBranch = "";
    internal const string BuildDate = "";
    internal const string BuildUrl = "";
    internal const string BuildNumber = "";
    internal const string BuildJob = "";
    internal const string Copyright = "";
}

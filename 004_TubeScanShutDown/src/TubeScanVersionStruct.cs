// ReSharper disable InconsistentNaming
// ReSharper disable StringLiteralTypo
internal struct TubeScanVersionStruct
{
    /// <summary>
    /// Const values are copied into each use site, so consumers must be rebuilt when these change.
    /// </summary>
    internal const string TubeScanVersion = "7.4.0.2";

    internal const string TubeScanVersionExtension = "bd384b2a2c02ccb81a3b5ffdbbc5ecc8adca821d";
    internal const string GitBranch = "refs/tags/7.4.0";

    /// <summary>
    /// Uses the same yyyyMMddHHmmss layout that the BuildDateAttribute constructor parses exactly.
    /// </summary>
    internal const string BuildDate = "20211117092452";
    internal const string BuildUrl = "http://buildserver.example:8080/job/Release%207.4/2/";
    internal const string BuildNumber = "2";
    internal const string BuildJob = "Release 7.4";
    internal const string Copyright = "Copyright ©  2012-2021";
}

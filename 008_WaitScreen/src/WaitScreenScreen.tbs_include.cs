/*
 * Build metadata held as string constants in an internal struct. Because they are const, each
 * value is inlined at compile time wherever it is read.
 */
using System;
using System.Resources;

internal struct TubeScanVersionStruct
{
    internal const String TubeScanVersion = "7.2.80.119";
    internal const String TubeScanVersionExtension = "391d25b60bd24a4dae5fd42c2960eb175470155a";
    internal const String GitBranch = "refs/tags/7.2.80";
    internal const String BuildDate = "20220915165050";
    internal const String BuildUrl = "http://build.example:8080/job/Release%207.2/119/";
    internal const String BuildNumber = "119";
    internal const String BuildJob = "Release 7.2";
    internal const String Copyright = "Copyright ©  2012-2022";
}

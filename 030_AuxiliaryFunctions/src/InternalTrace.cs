using System.Diagnostics;

namespace AuxiliaryFunctions
{
    /// <summary>Diagnostic lines (timings and the like) to the trace listeners.</summary>
    public static class InternalTrace
    {
        public static void WriteLine(string format, params object[] args)
            => Trace.WriteLine(args.Length == 0 ? format : string.Format(format, args));
    }
}

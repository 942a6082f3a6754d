using System;

namespace TubeAlgorithms
{
    /// <summary>
    /// Processor features for the processor view and the kernel choice. The kernels here are
    /// plain managed code, so no SIMD set is claimed.
    /// </summary>
    public static class nqInstructionSet
    {
        public static string Brand() => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "unknown";

        public static bool MMX() => false;
        public static bool SSE() => false;
        public static bool SSE2() => false;
        public static bool SSE3() => false;
        public static bool SSSE3() => false;
        public static bool SSE41() => false;
        public static bool SSE42() => false;
        public static bool SSE4a() => false;
        public static bool AVX() => false;
        public static bool AVX2() => false;
        public static bool FMA() => false;
        public static bool BMI1() => false;
        public static bool BMI2() => false;

        /// <summary>Cores, as far as the runtime tells them (logical processors).</summary>
        public static int CpuCores() => Environment.ProcessorCount;

        public static int LogicalCores() => Environment.ProcessorCount;
    }
}

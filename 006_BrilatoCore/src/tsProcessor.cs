/*
 * Reads the processor's brand string, instruction-set support flags and physical and logical core
 * counts once, through nqInstructionSet, and exposes them as read-only properties. A single shared
 * instance is built when the type is first used, and building it also turns off the AVX2 path of
 * the algorithm library. The useAVX2 property is the only member that changes state afterwards. It
 * reads and writes the static nqAlgorithms.UseAvx2 flag directly, so every caller in the process
 * sees the same setting.
 */
namespace Brilato.Core;

public sealed class tsProcessor
{
    /// <summary>
    /// Created during type initialization, so the hardware queries and the AVX2 reset run once,
    /// before Instance is first read.
    /// </summary>
    public static readonly tsProcessor Instance = new();

    private readonly string _processorBrand;
    private readonly bool _hasMMX;
    private readonly bool _hasSSE;
    private readonly bool _hasSSE_2;
    private readonly bool _hasSSE_3;
    private readonly bool _hasSSSE_3;
    private readonly bool _hasSSE_4_1;
    private readonly bool _hasSSE_4_2;
    private readonly bool _hasSSE_4_a;
    private readonly bool _hasAVX;
    private readonly bool _hasAVX2;
    private readonly bool _hasFMA;
    private readonly bool _hasBMI1;
    private readonly bool _hasBMI2;
    private readonly int _CpuCores;
    private readonly int _LogicalCores;

    /// <summary>
    /// The constructor is public, so each extra instance repeats every query and sets the shared
    /// nqAlgorithms.UseAvx2 flag back to false, undoing any earlier opt-in made through useAVX2.
    /// </summary>
    public tsProcessor()
    {
        _processorBrand = TubeAlgorithms.nqInstructionSet.Brand();
        _hasMMX = TubeAlgorithms.nqInstructionSet.MMX();
        _hasSSE = TubeAlgorithms.nqInstructionSet.SSE();
        _hasSSE_2 = TubeAlgorithms.nqInstructionSet.SSE2();
        _hasSSE_3 = TubeAlgorithms.nqInstructionSet.SSE3();
        _hasSSSE_3 = TubeAlgorithms.nqInstructionSet.SSSE3();
        _hasSSE_4_1 = TubeAlgorithms.nqInstructionSet.SSE41();
        _hasSSE_4_2 = TubeAlgorithms.nqInstructionSet.SSE42();
        _hasSSE_4_a = TubeAlgorithms.nqInstructionSet.SSE4a();
        _hasAVX = TubeAlgorithms.nqInstructionSet.AVX();
        _hasAVX2 = TubeAlgorithms.nqInstructionSet.AVX2();
        _hasFMA = TubeAlgorithms.nqInstructionSet.FMA();
        _hasBMI1 = TubeAlgorithms.nqInstructionSet.BMI1();
        _hasBMI2 = TubeAlgorithms.nqInstructionSet.BMI2();
        _CpuCores = TubeAlgorithms.nqInstructionSet.CpuCores();
        _LogicalCores = TubeAlgorithms.nqInstructionSet.LogicalCores();

        //Do not use AVX2 by default
        TubeSpeedAlgorithms.nqAlgorithms.UseAvx2 = false;
    }

    public string ProcessorBrand
    {
        get { return _processorBrand; }
    }

    public bool hasMMX
    {
        get { return _hasMMX; }
    }

    public bool hasSSE
    {
        get { return _hasSSE; }
    }

    public bool hasSSE_2
    {
        get { return _hasSSE_2; }
    }

    public bool hasSSE_3
    {
        get { return _hasSSE_3; }
    }

    public bool hasSSSE_3
    {
        get { return _hasSSSE_3; }
    }

    public bool hasSSE_4_1
    {
        get { return _hasSSE_4_1; }
    }

    public bool hasSSE_4_2
    {
        get { return _hasSSE_4_2; }
    }

    public bool hasSSE_4_a
    {
        get { return _hasSSE_4_a; }
    }

    public bool hasAVX
    {
        get { return _hasAVX; }
    }

    public bool hasAVX2
    {
        get { return _hasAVX2; }
    }

    public bool hasFMA3
    {
        get { return _hasFMA; }
    }

    public bool hasBMI1
    {
        get { return _hasBMI1; }
    }

    public bool hasBMI2
    {
        get { return _hasBMI2; }
    }

    public int CpuCores
    {
        get { return _CpuCores; }
    }

    public int LogicalCores
    {
        get { return _LogicalCores; }
    }

    public bool useAVX2
    {
        get { return TubeSpeedAlgorithms.nqAlgorithms.UseAvx2; }
        set
        {
            // Enabling only takes effect when the CPU reported AVX2: with _hasAVX2 false,
            // assigning true stores false, and the getter then reads false.
            TubeSpeedAlgorithms.nqAlgorithms.UseAvx2 = _hasAVX2 && value;
        }
    }
}

/*
 * Pairs a slow-down preset stage with a final-stop main stage and passes signal durations through
 * unchanged.
 */
using TubeContracts.Hardware;

namespace Brilato.Core.SignalOutput
{
    public class FinalStopContext : ISignalOutputContext
    {
        public ISignalOutputStrategy CurrentPresetStrategy => SlowDownIOStrategy.Instance;
        public ISignalOutputStrategy CurrentStrategy => FinalStopIOStrategy.Instance;

        public int GetActualSignalDurationInStripes(int inputSignalDurationInStripes)
        {
            return inputSignalDurationInStripes;
        }
    }
}

/*
 * Output strategy that does nothing: Reset and Set are no-ops and it reports IOStrategies.None.
 */
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.IO;

namespace JalbeNix.Signaling.Processing.PharmaReverse.Auxiliary
{
    internal class NullPin : IIOStrategy
    {
        public void Reset()
        {
        }

        public void Set(double percentDone, ISignal signal)
        {
        }

        public IOStrategies StrategyType
        {
            get
            {
                return IOStrategies.None;
            }
        }
    }
}

/*
 * Fans one pin action out to several. Reset and Set are forwarded to each wrapped strategy in
 * constructor order, while the composite itself reports IOStrategies.None.
 */
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.IO;

namespace JalbeNix.Signaling.Processing.PharmaReverse.Auxiliary
{
    internal class PinComposit : IIOStrategy
    {
        private IIOStrategy[] m_pins;
        public PinComposit(params IIOStrategy[] pins)
        {
            // The params array is kept as given; with no pins both loops do nothing.
            m_pins = pins;
        }

        public void Reset()
        {
            foreach (var pin in m_pins)
            {
                pin.Reset();
            }
        }

        public void Set(double percentDone, ISignal signal)
        {
            foreach (var pin in m_pins)
            {
                pin.Set(percentDone, signal);
            }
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

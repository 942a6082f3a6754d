using System.Linq;
using JalbeNix.Signaling.Interface;
using TubeContracts.Hardware;
using TubeContracts.Inspection;

namespace JalbeNix.Signaling.IO
{
    /// <summary>
    /// One digital output of the I/O controller: any Set drives it high, Reset low.
    /// </summary>
    internal class OutputPin : IIOStrategy
    {
        private readonly IIOControlService m_IOControl;
        private readonly IOPins m_Pin;

        public OutputPin(IIOControlService ioControl, IOPins pin, IOStrategies type)
        {
            m_IOControl = ioControl;
            m_Pin = pin;
            StrategyType = type;
        }

        public IOStrategies StrategyType { get; }

        public void Set(double percentDone, ISignal signal)
        {
            m_IOControl.SetIO(m_Pin, true, true);
        }

        public void Reset()
        {
            m_IOControl.ResetIO(m_Pin, true);
        }
    }

    /// <summary>
    /// One output per lane: Set drives the outputs of the signal's lanes high and the others low.
    /// Lanes beyond the outputs share them round robin.
    /// </summary>
    internal class LanePins : IIOStrategy
    {
        private readonly IIOControlService m_IOControl;
        private readonly IOPins[] m_Pins;

        public LanePins(IIOControlService ioControl, IOPins[] pins, IOStrategies type)
        {
            m_IOControl = ioControl;
            m_Pins = pins;
            StrategyType = type;
        }

        public IOStrategies StrategyType { get; }

        public void Set(double percentDone, ISignal signal)
        {
            IOPins high = IOPins.None;
            for (int lane = 0; lane < 32 && m_Pins.Length > 0; lane++)
            {
                if ((signal.LaneMask & LaneType.Get(lane)) != LaneType.None)
                {
                    high |= m_Pins[lane % m_Pins.Length];
                }
            }
            m_IOControl.ResetIO(m_Pins.Aggregate(IOPins.None, (a, p) => a | p) & ~high, false);
            m_IOControl.SetIO(high, true, true);
        }

        public void Reset()
        {
            m_IOControl.ResetIO(m_Pins.Aggregate(IOPins.None, (a, p) => a | p), true);
        }
    }
}

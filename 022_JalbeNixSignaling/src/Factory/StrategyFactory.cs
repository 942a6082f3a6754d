/*
 * Turns a registration request into a concrete output strategy. It first builds the pin for the
 * requested IOStrategies through PinFactory, then picks the strategy class and its mode flags from
 * SignalOutputStrategies. Some cases replace that pin with fixed ones. Each strategy built takes a
 * consumer bit in the queue through its base constructor.
 */
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.Processing;
using JalbeNix.Signaling.Processing.Auxiliary;
using JalbeNix.Signaling.Processing.PharmaReverse.Auxiliary;
using TubeContracts.Enums;
using TubeContracts.Hardware;

namespace JalbeNix.Signaling.Factory
{
    /// <summary>
    /// Builds the output strategies.
    /// </summary>
    internal static class StrategyFactory
    {
        public static BaseSignalStrategy Create(SignalTypes types, SignalOutputStrategies strategy, IOStrategies io, ISignalQueue queue, IIOControlService ioControl)
        {
            IIOStrategy pin = PinFactory.CreatePin(io, ioControl);
            switch (strategy)
            {
                case SignalOutputStrategies.Immediate:
                    return new DefectFoundSignalStrategy(types, queue, pin, immediate: true);
                case SignalOutputStrategies.DefectFoundToggling:
                    return new DefectFoundSignalStrategy(types, queue, pin, toggling: true);
                case SignalOutputStrategies.SlowDown:
                    return new SlowDownBackwardsSignalStrategy(types, queue, pin);
                case SignalOutputStrategies.FinalStop:
                    // A final stop registered with IOStrategies.None still needs an output, so it
                    // takes the single FinalStop pin instead of the NullPin that PinFactory gives
                    // for None.
                    return new FinalStopSignalStrategy(types, queue, io == IOStrategies.None ? PinFactory.CreatePin(IOStrategies.FinalStopPin, ioControl) : pin);
                case SignalOutputStrategies.ActualPathPositionSlowDown:
                    // Pharma reverse drives fixed SlowDown and FinalStop pins whatever io is, and
                    // its reverse pin is a NullPin. The slow-down pin also becomes its base Pin.
                    return new PharmaReverseStrategy(types, queue, PinFactory.CreatePin(IOStrategies.SlowDownPin, ioControl), PinFactory.CreatePin(IOStrategies.FinalStopPin, ioControl), new NullPin());
                default:
                    // DefectFound, DefectFoundReverse and Alarm fall through to a plain delayed
                    // DefectFoundSignalStrategy that is neither immediate nor toggling.
                    return new DefectFoundSignalStrategy(types, queue, pin);
            }
        }
    }
}

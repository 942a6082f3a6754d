/*
 * Maps an IOStrategies choice to the output a strategy drives. Single-pin choices wrap one
 * controller pin in an OutputPin. Lane choices wrap a fixed or hardware-configured pin list in a
 * LanePins, and anything else, None included, gets a NullPin. StrategyFactory calls it for each
 * strategy it builds.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.IO;
using JalbeNix.Signaling.Processing.PharmaReverse.Auxiliary;
using TubeContracts.Hardware;

namespace JalbeNix.Signaling.Factory
{
    /// <summary>
    /// Builds the pins the output strategies drive.
    /// </summary>
    internal static class PinFactory
    {
        public static IIOStrategy CreatePin(IOStrategies io, IIOControlService ioControl)
        {
            switch (io)
            {
                case IOStrategies.DefectPin:
                    return new OutputPin(ioControl, IOPins.DefectIO, io);
                case IOStrategies.SlowDownPin:
                    return new OutputPin(ioControl, IOPins.SlowDown, io);
                case IOStrategies.FinalStopPin:
                    return new OutputPin(ioControl, IOPins.FinalStop, io);
                case IOStrategies.FourLanes:
                    // Four pins for the lanes: with LanePins' round robin, lane index 4 maps back
                    // to DefectIO (4 % 4 = 0).
                    return new LanePins(ioControl, new[] { IOPins.DefectIO, IOPins.SlowDown, IOPins.FinalStop, IOPins.InspectionActive }, io);
                case IOStrategies.SixLanes:
                    // Six lanes over three pins: lanes 0 and 3 share DefectIO, 1 and 4 share
                    // SlowDown, and 2 and 5 share FinalStop.
                    return new LanePins(ioControl, new[] { IOPins.DefectIO, IOPins.SlowDown, IOPins.FinalStop }, io);
                case IOStrategies.TenLanes:
                    var hardware = ServiceExtensions.Settings<IHardwareSettings>(SettingsType.Hardware);
                    // The pin list comes from the hardware settings. Without them, an empty array
                    // gives a LanePins whose combined pin mask is None.
                    return new LanePins(ioControl, hardware?.TenLaneIOPins ?? new IOPins[0], io);
                default:
                    return new NullPin();
            }
        }
    }
}

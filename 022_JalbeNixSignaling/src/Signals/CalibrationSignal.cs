/*
 * Inspection signal created from a signal line that, besides recording started consumers, starts
 * the braking-curve settings each time SetStarted is called.
 */
namespace JalbeNix.Signaling.Signals
{
    using JalbeNix.ServiceRegistry;
    using TubeContracts.Configuration;

    internal class CalibrationSignal : InspectionSignal
    {
        public CalibrationSignal(long signalLine) : base(signalLine) {}

        public override void SetStarted(uint mask)
        {
            base.SetStarted(mask);
            (ServiceExtensions.Settings[SettingsType.BrakingCurveSettings] as IBrakingCurveSettings)?.Start();
        }
    }
}

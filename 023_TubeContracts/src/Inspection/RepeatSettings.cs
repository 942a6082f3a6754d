/*
 * Bundles the settings attached to a repeat through RegisteredRepeat.RepeatSettings: stripe camera
 * and IO settings, roll ticket, reference image info and two inspection flags.
 */
namespace TubeContracts.Inspection
{
    using TubeContracts.Configuration;

    public class RepeatSettings
    {
        public IStripeCameraSettings StripeCameraSettings;
        public IIOControlSettings IOControlSettings;
        public bool InspectionEnabled;
        public ReferenceImageInfo ReferenceImageInfo;
        public IRollTicketInfo RollTicket;
        public bool RunFineInspection;
    }
}

/*
 * Fills an IRollTicket's RepeatConfig from the current roll, image acquisition, scan-mode,
 * hardware and web-viewing settings, plus the snapshot lane, lane and distortion services. All of
 * these are looked up by key in the ServiceExtensions registries. UpdateRepeatConfig is the only
 * public entry point. The private properties below look up their registry entry again on every
 * read, so each call uses whatever is registered at that moment. When no roll settings are
 * registered, the ticket gets a default-constructed RepeatConfig instead.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.QLink;
using TubeSystem.Objects;
using TubeSystem.Objects.Orders;
using IRollTicket = TubeContracts.QLink.IRollTicket;

namespace JalbeNix.QLink.Services
{
    public static class IRollTicketExtensions
    {
        public static void UpdateRepeatConfig(this IRollTicket me)
        {
            RepeatConfig rc;
            // Only the roll settings are null-checked, and they alone decide between the full and
            // the default configuration.
            var rs = ServiceExtensions.Settings[SettingsType.RollSettings] as IRollSettings;
            if (rs != null)
            {
                // Read once so that the lane count and the lane array passed below come from the
                // same snapshot.
                var webLanes = SnapshotLane.SnapshotWebLanes;
                // The fourth argument is the lane span: for example, MinLeftMM 100 and MaxRightMM
                // 1300 give 1200 mm.
                rc = new RepeatConfig(
                    rs.PhysicalRepeatHeight_mm,
                    ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines,
                    LaneService.MinLeftMM,
                    LaneService.MaxRightMM - LaneService.MinLeftMM,
                    StripeCameraSettings.StripeWidthTotalNumberOfUsedPixels,
                    HardwareSettings.StripeCameraResolutionMM,
                    webLanes.Length,
                    rs.ImagesPerLane,
                    WebViewingSettings.RotateLiveImage,
                    webLanes,
                    DistortionService.DeviceMiddleMM,
                    DistortionService.CameraMiddleMM,
                    DistortionService.MeasuredFromFront);
            }
            else
            {
                rc = new RepeatConfig();             
            }
            // Assigned in both branches, so every call replaces any earlier RepeatConfig on the
            // ticket.
            me.RepeatConfig = rc;
        }

        private static IScanModeInspectionSetting StripeCameraSettings { get { return ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting; } }

        private static IImageAcquisitionSettings ImageAcquisitionSettings { get { return ServiceExtensions.Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings; } }

        private static Brilato.Core.IWebViewingSettings WebViewingSettings { get { return ServiceExtensions.Settings[SettingsType.WebViewing] as Brilato.Core.IWebViewingSettings; } }

        private static IHardwareSettings HardwareSettings { get { return ServiceExtensions.Settings[SettingsType.Hardware] as IHardwareSettings; } }

        private static ISnapshotLaneService SnapshotLane { get { return ServiceExtensions.Services[ServiceType.SnapshotLane] as ISnapshotLaneService; } }

        private static ILaneService LaneService { get { return ServiceExtensions.Services[ServiceType.LaneService] as ILaneService; } }

        private static IDistortionService DistortionService { get { return ServiceExtensions.Services[ServiceType.DistortionService] as IDistortionService; } }

    }
}

using System.Linq;
using Brilato.Core.Distortion;
using Brilato.Core.SystemSettings;
using JalbeNix.InspectionFeatureLogic.Calibration;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using Xunit;

namespace TubeScan.Tests
{
    [Collection(nameof(LaneServiceTests))]
    public class DistortionTests
    {
        /// <summary>
        /// The start, then a stripe of 1000 camera pixels, 0.3125 mm each.
        /// </summary>
        [Fact]
        public void LanesAtTheStartGoThroughTheDistortionService()
        {
            DistortionOffsetSettings offset = null;
            Brilato.Core.InspectionConfig.ScanModeInspectionSettings scanMode = null;
            int previousWidth = 0;
            try
            {
                Assert.Equal(0, StartTests.RunProgram(new System.IO.StringReader(""), "/NoSplash"));
                Assert.IsType<DistortionService>(ServiceExtensions.Services[ServiceType.Distortion]);
                var lanes = (ILaneService)ServiceExtensions.Services[ServiceType.Lane];
                offset = (DistortionOffsetSettings)ServiceExtensions.Settings[SettingsType.DistortionOffset];
                scanMode = (Brilato.Core.InspectionConfig.ScanModeInspectionSettings)ServiceExtensions.Settings[SettingsType.ScanModeInspection];
                previousWidth = scanMode.StripeWidthTotalNumberOfUsedPixels;
                scanMode.StripeWidthTotalNumberOfUsedPixels = 1000;

                // From the stripe's left edge: the lanes the start made (or an earlier test left) do not count.
                lanes.SetLanes(2, 0, 100);
                // The web 12.5 mm further out: the lanes keep their millimetres and move 40 pixels in.
                offset.WebOffsetMM = -12.5;

                Assert.Equal("40-360 0-100, 360-680 100-200", string.Join(", ", lanes.GetWebLanes().Select(l => $"{l.LeftCam}-{l.RightCam} {l.LeftMM}-{l.RightMM}")));
                // The right lane edge measured from the opposite (inside) reference point.
                Assert.Equal(112.5, ImageCorrectionControl.Instance.UncalibratedXToMillimeter(lanes.GetWebLanes()[1].RightCam));
                // 1.5 mm are 4.8 pixels: the nearest odd count is 5.
                Assert.Equal(5, Brilato.Core.Converter.DistortionPixelToMillimeterConverter.Instance.ConvertBackNearestOdd(1.5));
            }
            finally
            {
                SettingsIsolation.LeaveNoSettingsService();
                if (offset != null)
                    offset.WebOffsetMM = 0;
                if (scanMode != null)
                    scanMode.StripeWidthTotalNumberOfUsedPixels = previousWidth;
            }
        }
    }
}

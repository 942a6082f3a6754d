using System.Linq;
using Brilato.Core.Distortion;
using Brilato.Core.SystemSettings;
using JalbeNix.InspectionFeatureLogic.Calibration;
using JalbeNix.ServiceRegistry;
using Moq;
using TubeContracts.Configuration;
using Xunit;

namespace TubeScan.Tests
{
    [Collection(nameof(LaneServiceTests))]
    public class DistortionTests
    {
        /// <summary>
        /// The start with a stripe of 1000 camera pixels (the scan-mode settings hold it; Mono cannot
        /// create them, as its WindowsBase lacks the generic WeakEventManager they use), 0.3125 mm each.
        /// </summary>
        [Fact]
        public void LanesAtTheStartGoThroughTheDistortionService()
        {
            var scanMode = new Mock<IScanModeInspectionSetting>();
            scanMode.Setup(s => s.StripeWidthTotalNumberOfUsedPixels).Returns(1000);
            scanMode.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.ScanModeInspection });
            var previous = ServiceExtensions.Settings[SettingsType.ScanModeInspection] as ISettings;
            ServiceExtensions.Settings.Add((ISettings)scanMode.Object);
            DistortionOffsetSettings offset = null;
            try
            {
                var main = typeof(TubeScan.Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/NoSplash" } }));
                Assert.IsType<DistortionService>(ServiceExtensions.Services[ServiceType.Distortion]);
                var lanes = (ILaneService)ServiceExtensions.Services[ServiceType.Lane];
                offset = (DistortionOffsetSettings)ServiceExtensions.Settings[SettingsType.DistortionOffset];
                Assert.Equal("0-1000 0-312.5", string.Join(" ", lanes.GetWebLanes().Select(l => $"{l.LeftCam}-{l.RightCam} {l.LeftMM}-{l.RightMM}")));

                lanes.SetLanes(2, 100);
                // The web 12.5 mm further out: the lanes keep their millimetres and move 40 pixels in.
                offset.WebOffsetMM = -12.5;

                Assert.Equal("40-360 0-100, 360-680 100-200", string.Join(", ", lanes.GetWebLanes().Select(l => $"{l.LeftCam}-{l.RightCam} {l.LeftMM}-{l.RightMM}")));
                // The right lane edge measured from the opposite (inside) reference point.
                Assert.Equal(112.5, ImageCorrectionControl.Instance.UncalibratedXToMillimeter(lanes.GetWebLanes()[1].RightCam));
            }
            finally
            {
                if (offset != null)
                    offset.WebOffsetMM = 0;
                ServiceExtensions.Settings.Remove((ISettings)scanMode.Object);
                if (previous != null)
                    ServiceExtensions.Settings.Add(previous);
            }
        }
    }
}

/*
 * Tests the lane service against a registry of mocked services and settings that the constructor
 * builds before the service exists. The constructor notes what the process-wide ServiceExtensions
 * registry held for each type it replaces. It registers mocks (0.5 mm per camera pixel, a 10 px
 * distortion shift, a 500 px wide view, 1000 used pixels, a 1000 px repeat of 4 images) and the
 * real lane divider settings. Only then does it create and initialize the LaneService, so the
 * service finds all of them. Dispose removes everything in m_Registered and puts the noted entries
 * back, so each test starts from the same registry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using JalbeNix.DeltaE.Configuration;
using JalbeNix.Lanes;
using JalbeNix.ServiceRegistry;
using Moq;
using TubeContracts.Configuration;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// The registry is static state shared by every test, so this collection must not run alongside
    /// others.
    /// </summary>
    [CollectionDefinition(nameof(LaneServiceTests), DisableParallelization = true)]
    public class LaneServiceCollection
    {
    }

    /// <summary>
    /// A web of 1000 camera pixels of 0.5 mm (0 to 500 mm), shown 500 screen pixels wide.
    /// </summary>
    [Collection(nameof(LaneServiceTests))]
    public class LaneServiceTests : IDisposable
    {
        private readonly Mock<IDistortionService> m_Distortion = new Mock<IDistortionService>();
        /// <summary>
        /// Kept as a field so a test can change RotateLiveImage and raise PropertyChanged on the
        /// very object the service listens to.
        /// </summary>
        private readonly Mock<Brilato.Core.IWebViewingSettings> m_WebViewing = new Mock<Brilato.Core.IWebViewingSettings>();
        /// <summary>
        /// Settings and services that were in the registry before this class replaced them; Dispose
        /// adds them back after its own entries are removed.
        /// </summary>
        private readonly List<ISettings> m_PreviousSettings = new List<ISettings>();
        private readonly List<IService> m_PreviousServices = new List<IService>();
        /// <summary>
        /// Everything this class put into the registry; Dispose removes ISettings through
        /// Settings.Remove and unregisters every other entry as an IService.
        /// </summary>
        private readonly List<object> m_Registered = new List<object>();
        private readonly LaneDividerSettings m_LaneSettings = new LaneDividerSettings();
        private readonly LaneService m_Lanes;

        public LaneServiceTests()
        {
            // The lane services registered here later are not added through Add, so whatever held
            // the Lane and SnapshotLane slots is noted up front; OfType drops empty slots.
            m_PreviousServices.AddRange(new[] { ServiceType.Lane, ServiceType.SnapshotLane }.Select(t => ServiceExtensions.Services[t]).OfType<IService>());
            m_Distortion.Setup(d => d.EquallyOriented).Returns(true);
            // 0.5 mm per pixel both ways: 1000 px is 500 mm and 200 mm is 400 px.
            m_Distortion.Setup(d => d.GetAbsolutePositionOutsideMM(It.IsAny<double>())).Returns<double>(px => px * 0.5);
            m_Distortion.Setup(d => d.GetAbsolutePositionOutsidePX(It.IsAny<double>())).Returns<double>(mm => mm / 0.5);
            m_Distortion.Setup(d => d.GetAbsolutePositionInsideMM(It.IsAny<double>())).Returns<double>(px => px * 0.5);
            // Distort subtracts 10 and Undistort adds 10, so undistorted edges sit 10 px right of
            // the web edges (0 becomes 10).
            m_Distortion.Setup(d => d.Distort(It.IsAny<double>())).Returns<double>(x => x - 10);
            m_Distortion.Setup(d => d.Undistort(It.IsAny<double>())).Returns<double>(x => x + 10);
            Add(m_Distortion, ServiceType.Distortion);
            Add(new Mock<IStatusMessageService>(), ServiceType.StatusMessage);
            Add(new Mock<IUserIOConversionService>(), ServiceType.UserIOConversion);
            // Also runs the setup inline and hands the same mock on to Add.
            Add(new Mock<IUserControlScaleService>().Also(m => m.Setup(s => s.UserControlWindowWidth).Returns(500)), ServiceType.UserControlScale);
            Add(new Mock<IScanModeInspectionSetting>().Also(m => m.Setup(s => s.StripeWidthTotalNumberOfUsedPixels).Returns(1000)), SettingsType.ScanModeInspection);
            Add(new Mock<IZoneProcessingAutoMatrixDetectionSystemSettings>(), SettingsType.AutoMatrixDetection);
            Add(new Mock<IDistortionOffsetSettings>(), SettingsType.DistortionOffset);
            Add(m_WebViewing, SettingsType.WebViewing);
            // A 1000 px repeat over 4 images per lane gives images of 250 rows, which the
            // rectangle test relies on.
            Add(new Mock<IRollSettings>().Also(m => m.Setup(s => s.PhysicalRepeatHeight_px).Returns(1000)).Also(m => m.Setup(s => s.ImagesPerLane).Returns(4)), SettingsType.Roll);
            // The lane settings are registered and initialized before the service, whose
            // Initialize reads them.
            Add(m_LaneSettings);
            m_LaneSettings.Initialize();
            m_Lanes = new LaneService();
            m_Registered.Add(m_Lanes);
            m_Lanes.Initialize();
        }

        public void Dispose()
        {
            foreach (var item in m_Registered)
            {
                if (item is ISettings settings)
                {
                    ServiceExtensions.Settings.Remove(settings);
                }
                else
                {
                    ((IService)item).Unregister();
                }
            }
            m_PreviousSettings.ForEach(ServiceExtensions.Settings.Add);
            m_PreviousServices.ForEach(ServiceExtensions.Register);
        }

        /// <summary>
        /// The mock also answers as an initialized service of the given type, so the registry files
        /// it under that type; any service already there is noted for Dispose.
        /// </summary>
        private void Add<T>(Mock<T> service, ServiceType type) where T : class
        {
            service.As<IInitializableService>().Setup(s => s.ServiceType).Returns(type);
            service.As<IInitializableService>().Setup(s => s.Initialized).Returns(true);
            if (ServiceExtensions.Services[type] is IService previous)
            {
                m_PreviousServices.Add(previous);
            }
            m_Registered.Add(service.Object);
            ServiceExtensions.Register((IService)service.Object);
        }

        private void Add<T>(Mock<T> settings, SettingsType type) where T : class
        {
            // The settings mock reports exactly one type, the slot it fills.
            settings.As<ISettings>().Setup(s => s.Types).Returns(new[] { type });
            Add((ISettings)settings.Object);
        }

        private void Add(ISettings settings)
        {
            // Notes the current settings for every type this object covers, skipping empty slots.
            m_PreviousSettings.AddRange(settings.Types.Select(t => ServiceExtensions.Settings[t]).Where(s => s != null));
            m_Registered.Add(settings);
            ServiceExtensions.Settings.Add(settings);
        }

        /// <summary>
        /// Lane edges in camera pixels as "left-right", space separated.
        /// </summary>
        private static string Edges(IEnumerable<ILane> lanes) => string.Join(" ", lanes.Select(l => $"{l.LeftCam}-{l.RightCam}"));

        private static string EdgesMM(IEnumerable<IWebLane> lanes) => string.Join(" ", lanes.Select(l => $"{l.LeftMM}-{l.RightMM}"));

        [Fact]
        public void LanesSetByCountSplitTheWebAndAreStoredInTheSettings()
        {
            Assert.True(m_Lanes.Initialized);
            // Before any SetLanes the single lane spans the whole 1000 px web.
            Assert.Equal("0-1000", Edges(m_Lanes.GetWebLanes()));

            m_Lanes.SetLanes(4);

            // Four lanes split 1000 px into 250 px each.
            Assert.Equal("0-250 250-500 500-750 750-1000", Edges(m_Lanes.GetWebLanes()));
            Assert.Equal("10-260 260-510 510-760 760-1010", string.Join(" ", m_Lanes.GetInspectionLanes().Select(l => $"{l.UndistortedLeftCam}-{l.UndistortedRightCam}")));
            // Divider positions are stored in mm: 250 px times 0.5 gives 125 mm.
            Assert.Equal(new double[] { 0, 125, 250, 375, 500 }, m_LaneSettings.PositionsMM);
        }

        [Fact]
        public void LanesSetByWidthsAreCutAndShiftedOntoTheWeb()
        {
            // 600 mm asked on a 500 mm web from 400 mm: the third lane is dropped, the rest moves left.
            m_Lanes.SetLanes(400, new double[] { 200, 200, 200 });

            Assert.Equal("100-300 300-500", EdgesMM(m_Lanes.GetWebLanes()));
            // The same lanes in pixels, mm divided by 0.5: 100 mm is 200 px.
            Assert.Equal("200-600 600-1000", Edges(m_Lanes.GetWebLanes()));
        }

        [Fact]
        public void DetectedDividersAreClippedToTheWeb()
        {
            m_Lanes.SetLanes(new[] { 100, 300, 700, 950 }, false, 150, 900);

            // 150 and 900 bound the web, so the first lane starts at 150 instead of 100 and the
            // 950 divider falls away, the last lane ending at 900.
            Assert.Equal("150-300 300-700 700-900", Edges(m_Lanes.GetWebLanes()));
        }

        [Fact]
        public void TwoDetectedLanesWithBoundaryDetectionShareTheSpanEqually()
        {
            // Mock.Get reaches the mock behind the registered settings object to switch boundary
            // detection on.
            Mock.Get((IZoneProcessingAutoMatrixDetectionSystemSettings)ServiceExtensions.Settings[SettingsType.AutoMatrixDetection]).Setup(s => s.BoundaryDetectionEnabled).Returns(true);

            m_Lanes.SetLanes(new[] { 100, 300, 900 });

            // The outer dividers bound the span and the inner 300 is ignored: 800 px split in two
            // puts the middle at 500.
            Assert.Equal("100-500 500-900", Edges(m_Lanes.GetWebLanes()));
        }

        [Fact]
        public void ADividerMovedAndOneRemoved()
        {
            m_Lanes.SetLanes(4);

            // Moving divider 1 to 300 px changes only the lanes on either side; its MM follows as
            // 300 × 0.5 = 150.
            m_Lanes.GetViewLaneDivider(1).Reference = 300;
            Assert.Equal("0-300 300-500 500-750 750-1000", Edges(m_Lanes.GetWebLanes()));
            Assert.Equal(150, m_Lanes.GetViewLaneDivider(1).MM);

            // Removing divider 2 at 500 merges the two lanes it separated.
            m_Lanes.GetViewLaneDivider(2).Remove();
            Assert.Equal("0-300 300-750 750-1000", Edges(m_Lanes.GetWebLanes()));
        }

        [Fact]
        public void MirroredViewShowsTheLanesFromTheOtherSide()
        {
            // Lanes of 0–100 mm and 100–500 mm, that is 0–200 and 200–1000 px.
            m_Lanes.SetLanes(0, new double[] { 100, 400 });
            bool changed = false;
            m_Lanes.LanesChanged += (s, all) => changed = true;

            m_WebViewing.Setup(w => w.RotateLiveImage).Returns(true);
            m_WebViewing.Raise(w => w.PropertyChanged += null, new PropertyChangedEventArgs(nameof(Brilato.Core.IWebViewingSettings.RotateLiveImage)));

            Assert.True(changed);
            // Mirrored, edge x becomes 1000 − x: the 200 px divider shows at 800 and the lanes
            // come in reverse order.
            Assert.Equal("0-800 800-1000", Edges(m_Lanes.GetViewLanes()));
            Assert.Equal(new[] { 1, 0 }, m_Lanes.GetViewLanes().Select(l => l.Index));
            // Screen coordinates halve the camera ones, 1000 px shown 500 wide: 800 becomes 400.
            Assert.Equal("0-400 400-500", string.Join(" ", m_Lanes.GetViewLanes().Select(l => $"{l.LeftScreen}-{l.RightScreen}")));
        }

        [Fact]
        public void RectangleGivesTheLanesAndImagesItTouches()
        {
            m_Lanes.SetLanes(4);
            // Lane 3 is disabled so the disabled and enabled masks below can be told apart.
            m_Lanes.GetWebLanes()[3].Enabled = false;
            // MaskExtensions takes the snapshot service and roll settings once, at its first use:
            // this is the only test that uses it.
            var snapshot = new SnapshotLaneService();
            m_Registered.Add(snapshot);
            snapshot.Initialize();

            // x 300..600 lies on lanes 1 and 2; y 100..400 on images 0 and 1 of 250 rows.
            var mask = MaskExtensions.ImageMaskFromRectangle(new Rectangle(300, 100, 300, 300));
            var defects = MaskExtensions.DefectMaskFromRectangle(new Rectangle(300, 100, 300, 300));

            // LaneMask 6 sets bits 1 and 2 for lanes 1 and 2; ImageMask 3 sets bits 0 and 1 for
            // the two images.
            Assert.Equal((6u, (byte)3), (mask.LaneMask, mask.ImageMask));
            // One lane mask per image: images 0 and 1 carry lanes 1 and 2, image 2 none.
            Assert.Equal((6u, 6u, 0u), (defects[0], defects[1], defects[2]));
            Assert.True(defects.IsSetLane(2));
            Assert.False(defects.IsSetLane(3));
            // Only lane 3 is disabled (bit 3, value 8), leaving lanes 0 to 2 enabled (value 7).
            Assert.Equal(8u, snapshot.SnapshotInspectionLanes.GetDisabledLanesMask());
            Assert.Equal(7u, snapshot.EnabledLanesMask);
        }

        [Fact]
        public void DeltaEZonePlacedOnTheCalibratedImageIsStoredUncalibratedWithMillimetres()
        {
            var global = new Mock<IGlobalInspectionFeatureSettings>();
            global.Setup(g => g.UseCalibratedImagesInEditor).Returns(true);
            // Both settings go through Add, so Dispose removes them and restores what they
            // displaced.
            Add(global, SettingsType.GlobalInspectionFeature);
            Add(new Brilato.Core.SystemSettings.HardwareSettings());
            var zone = new DeltaEZoneData();

            zone.CenterCalibrated = new System.Windows.Point(110, 40);

            // The calibrated x of 110 is distorted by −10 to 100, while y passes through
            // unchanged.
            Assert.Equal(new System.Windows.Point(100, 40), zone.Center);
            // The mm x is the uncalibrated 100 px times 0.5.
            Assert.Equal(new System.Windows.Point(50, 40 * 0.3125), zone.Center_mm);
            Assert.Equal(new System.Windows.Point(110, 40), zone.CenterCalibrated);
            // With calibrated images switched off, CenterCalibrated returns the stored
            // uncalibrated point.
            global.Setup(g => g.UseCalibratedImagesInEditor).Returns(false);
            Assert.Equal(new System.Windows.Point(100, 40), zone.CenterCalibrated);
        }
    }

    internal static class MockExtensions
    {
        /// <summary>
        /// Lets a mock be set up inside an expression: runs the setup and returns the same mock.
        /// </summary>
        public static Mock<T> Also<T>(this Mock<T> mock, Action<Mock<T>> setup) where T : class
        {
            setup(mock);
            return mock;
        }
    }
}

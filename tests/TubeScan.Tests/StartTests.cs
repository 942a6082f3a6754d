using Xunit;

namespace TubeScan.Tests
{
    public class StartTests
    {
        [Fact]
        public void ProgramRunsToTheEnd()
        {
            var production = Brilato.Core.tsProductionData.Instance;
            var main = typeof(TubeScan.Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/NoSplash" } }));
            Assert.IsType<JalbeNix.WaitScreen.WaitScreenService>(JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.WaitScreens]);
            // The start sets up the production data as Core.ReInitFromDirectory does.
            Assert.NotNull(Brilato.Core.tsProductionData.Instance);
            Assert.NotSame(production, Brilato.Core.tsProductionData.Instance);
            Assert.NotNull(Brilato.Core.tsTCProductionData.Instance);
            Assert.NotNull(Brilato.Core.tsProductionData.Instance.ZoneProcessing);
            // And the main image memory, as large as the settings ask.
            var memory = Brilato.Core.tsMemory.Instance;
            var settings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings;
            Assert.Equal(((TubeContracts.Configuration.IScanModeInspectionSetting)settings[JalbeNix.ServiceRegistry.SettingsType.ScanMode]).AlignedStripeWidthTotalNumberOfUsedPixels, memory.CurrentWidth);
            Assert.Equal(((TubeContracts.Configuration.IRollSettings)settings[JalbeNix.ServiceRegistry.SettingsType.Roll]).MaxCameraRepeatHeight_lines, memory.CurrentHeight);
            Assert.Equal(((Brilato.Core.StripeCameraSettings)settings[JalbeNix.ServiceRegistry.SettingsType.StripeCamera]).StripeCameraSensorWidthPX, memory.CurrentStripeWidthPerCamera);
            Assert.Equal(((TubeContracts.Configuration.EagleView.IEagleViewCameraImage)settings[JalbeNix.ServiceRegistry.SettingsType.EagleView]).NumberOfTubeScanImageBuffers, memory.CurrentTraversingCameraImagesLength);
            // Its new roll ticket takes the repeat config from the settings the start registered.
            ((Brilato.Core.IWebViewingSettings)JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.WebViewing]).RotateLiveImage = true;
            var ticket = new TubeSystem.Objects.Orders.RollTicket(System.IO.Path.GetTempPath());
            JalbeNix.QLink.Services.IRollTicketExtensions.UpdateRepeatConfig(ticket);
            Assert.True(ticket.RepeatConfig.RotateLiveImage);
            SettingsIsolation.LeaveNoSettingsService();
        }

        [Fact]
        public void MainMemoryGrowsAndRebuildsForAnotherTraversingImageCount()
        {
            var inspection = new Moq.Mock<TubeContracts.Configuration.IInspectionSettings>();
            inspection.Setup(i => i.SubsamplingHorizontal).Returns(1);
            inspection.Setup(i => i.SubsamplingVertical).Returns(1);
            inspection.Setup(i => i.RepeatsInReferenceImage).Returns(1);
            inspection.Setup(i => i.StripedBitmapRingBufferLines).Returns(16);
            inspection.As<JalbeNix.ServiceRegistry.ISettings>().Setup(i => i.Types).Returns(new[] { JalbeNix.ServiceRegistry.SettingsType.Inspection });
            var eagleView = new JalbeNix.EagleView.Settings.CameraImage.EagleViewCameraImageSettings { ImageWidth = 8, ImageHeight = 8 };
            var memory = Brilato.Core.tsMemory.Instance;
            try
            {
                using (new SettingsIsolation())
                {
                    JalbeNix.ServiceRegistry.ServiceExtensions.Settings.Add((JalbeNix.ServiceRegistry.ISettings)inspection.Object);
                    JalbeNix.ServiceRegistry.ServiceExtensions.Settings.Add(eagleView);
                    Brilato.Core.tsMemory.Instance = null;
                    Brilato.Core.tsMemory.ReinitMainMemory(64, 32, 2, 32, 8, 16, 4);
                    var first = Brilato.Core.tsMemory.Instance;
                    // A smaller job keeps the memory (and the buffers the threads hold).
                    Brilato.Core.tsMemory.ReinitMainMemory(32, 16, 1, 16, 4, 8, 4);
                    Assert.Same(first, Brilato.Core.tsMemory.Instance);
                    Assert.Equal(64, first.CurrentWidth);
                    // Fewer traversing images: rebuilt, as the camera thread cycles through all of them.
                    Brilato.Core.tsMemory.ReinitMainMemory(32, 16, 1, 16, 4, 8, 3);
                    Assert.NotSame(first, Brilato.Core.tsMemory.Instance);
                    Assert.Equal(3, Brilato.Core.tsMemory.Instance.TraversingCameraImages.Length);
                    Brilato.Core.tsMemory.Instance.Dispose();
                }
            }
            finally
            {
                Brilato.Core.tsMemory.Instance = memory;
            }
        }
    }
}

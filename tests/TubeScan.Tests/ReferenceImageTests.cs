/*
 * Checks that the reference image service keeps a reference taken from a snapshot of a native ring
 * buffer. The stored reference must have the snapshot's rows and pixel values and the
 * processed-line count, and the service must raise one change notification. The test then checks
 * that the measured-lanes service reports only the cancel fault for its knife measurement.
 * Dependencies are mocks registered in the global service and settings registries, and both
 * registries are restored when disposed.
 */
using System;
using System.Collections.Generic;
using Brilato.Core;
using Brilato.Core.Services;
using Brilato.Core.Services.Lanes;
using JalbeNix.ServiceRegistry;
using Moq;
using Native;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Structs;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// Unsafe because ring and reference pixels are written and read through raw uint pointers into
    /// native rows.
    /// </summary>
    public unsafe class ReferenceImageTests
    {
        [Fact]
        public void ARepeatTakenAsReferenceIsHeldAndTheKnifeMeasurementNoLongerMissesIt()
        {
            const int width = 64, rows = 32;
            // Builds a mock that also implements ISettings and reports the single settings type
            // passed in, so lookups by that type find it.
            Mock<T> Setting<T>(SettingsType type) where T : class
            {
                var mock = new Mock<T>();
                mock.As<ISettings>().Setup(s => s.Types).Returns(new[] { type });
                return mock;
            }

            var distortion = new Mock<IDistortionService>();
            distortion.Setup(d => d.Calibrated).Returns(true);
            // the operator's answers: the last prompt's confirm and cancel
            Action confirm = null, cancel = null;
            var messages = new Mock<IStatusMessageService>();
            // Each popup overwrites the captured confirm and cancel actions, so the test can
            // answer the latest prompt itself.
            messages.Setup(m => m.PopupMessage(It.IsAny<string>(), It.IsAny<Action>(), It.IsAny<Action>(), It.IsAny<Func<bool>>(), It.IsAny<MessageButtons>(),
                    It.IsAny<InteractionWindowStatus>(), It.IsAny<MessageDisabled>(), It.IsAny<bool>()))
                .Callback((string text, Action onConfirm, Action onCancel, Func<bool> canOk, MessageButtons buttons, InteractionWindowStatus status, MessageDisabled disabled, bool own) =>
                {
                    confirm = onConfirm;
                    cancel = onCancel;
                });
            var statistics = new Mock<IStatisticsService>();
            // The value the reference info is expected to take over, checked after the reference
            // is taken.
            statistics.Setup(s => s.ProcessedLines).Returns(5000);
            var inspection = Setting<IInspectionSettings>(SettingsType.Inspection);
            inspection.Setup(i => i.RepeatsInReferenceImage).Returns(2);
            var scanMode = Setting<IScanModeInspectionSetting>(SettingsType.ScanMode);
            scanMode.Setup(s => s.StripeWidthTotalNumberOfUsedPixels).Returns(width);
            var repeatSettings = new Mock<IRepeatSettings>();
            repeatSettings.Setup(r => r[SettingsType.Inspection]).Returns((ISettings)inspection.Object);
            repeatSettings.Setup(r => r[SettingsType.ScanMode]).Returns((ISettings)scanMode.Object);

            // A circular native buffer 64 px wide with 256 rows.
            using (var ring = new ExclusiveNativeBuffer("ring", width, 256, true))
            {
                // Every pixel holds y * 1000 + x, so a copied pixel shows which ring row and
                // column it came from: row 131, column 63 reads 131063.
                for (int y = 0; y < 256; y++)
                    for (int x = 0; x < width; x++)
                        ((uint*)ring.Row(y))[x] = (uint)(y * 1000 + x);
                using (var services = new RegisteredServices())
                using (new SettingsIsolation())
                {
                    ServiceExtensions.Settings.Add((ISettings)Setting<IRollSettings>(SettingsType.RollSetup).Object);
                    services.Add(distortion, ServiceType.Distortion);
                    services.Add(messages, ServiceType.StatusHandling);
                    services.Add(new Mock<ILaneService>(), ServiceType.LaneHandling);
                    services.Add(new Mock<IUserIOConversionService>(), ServiceType.UserIOConversion);
                    services.Add(new Mock<TubeContracts.Inspection.IInspectionService>(), ServiceType.Overview);
                    services.Add(statistics, ServiceType.Statistics);
                    var referenceImages = services.Create(ServiceType.ReferenceImage, () => new ReferenceImageService());
                    var lanes = services.Create(ServiceType.MeasuredLaness, () => new MeasuredLanesService());
                    lanes.Initialize();
                    var changes = new List<(bool present, ulong repeat)>();
                    // Logs each change notification as (present, repeat) for the single-event
                    // check below.
                    referenceImages.ReferenceImageChanged += (present, repeat, quality) => changes.Add((present, repeat));

                    // the operator asks for a reference; the pipeline hands it repeat 7
                    referenceImages.TakeNewReference = true;
                    // A 32-row view starting at ring row 100, so it covers rows 100 to 131.
                    var snapshot = ring.CreateCircularSnapShot(100, rows);
                    // Quality 0.9 and repeat 7 are passed in, and the call must report success.
                    Assert.True(referenceImages.TakeNewReferenceImage(repeatSettings.Object, new sRegistration(), 0.9, 7, snapshot));

                    // The request flag must be cleared once the reference has been taken.
                    Assert.False(referenceImages.TakeNewReference);
                    Assert.Equal(new[] { (true, 7UL) }, changes);
                    Assert.Equal(5000, referenceImages.ReferenceImageInfo.ProcessedLines);
                    Assert.Equal(rows, referenceImages.ReferenceImage.RowsInUse);
                    // Row 0, column 3 must equal ring row 100, column 3, which is 100003; the last
                    // row, column 63 must equal ring row 131, which is 131063. The copy therefore
                    // starts at the snapshot's first row and keeps all 32 rows.
                    Assert.Equal(100u * 1000 + 3, ((uint*)((ExclusiveNativeBuffer)referenceImages.ReferenceImage).Row(0))[3]);
                    Assert.Equal((uint)(131 * 1000 + 63), ((uint*)((ExclusiveNativeBuffer)referenceImages.ReferenceImage).Row(rows - 1))[63]);

                    // the knife measurement, cancelled: only the cancel is its fault (4), not a
                    // missing reference (2)
                    lanes.TriggerStartRequest(true);
                    // After the start request, each captured action is read when it is called, so
                    // confirm belongs to whichever prompt was last shown once cancel has run.
                    cancel();
                    confirm();
                    Assert.Equal(4, lanes.Fault);
                }
            }
        }
    }
}

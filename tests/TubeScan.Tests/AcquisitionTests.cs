using System.Collections.Generic;
using System.Threading;
using Brilato.Core;
using JalbeNix.ServiceRegistry;
using Moq;
using PerformanceMonitoring;
using TubeContracts.Inspection;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// The camera side and the live window: stripes to repeats to the strobe (live) window.
    /// </summary>
    public class AcquisitionTests
    {
        /// <summary>
        /// With one repeat shown in the live view, the strobe window updater's painting thread skips
        /// the defect-free repeats queued while it painted, but never a defective one.
        /// </summary>
        [Fact]
        public void LiveViewDropsQueuedDefectFreeRepeatsButShowsTheDefect()
        {
            // The painting thread counts the dropped frames in a measure: no counters here.
            var previousMonitoring = ServiceExtensions.Services[ServiceType.SvcPerformanceMonitoring] as IService;
            var monitoring = new NullPerformanceMonitoringService();
            var production = tsProductionData.Instance;
            IService storage = null;
            StrobeWindowUpdater updater = null;
            int repeatsShown = 0;
            try
            {
                if (production == null)
                {
                    // The production data subscribes to the storage service's job loads.
                    if (!(ServiceExtensions.Services[ServiceType.StorageService] is TubeContracts.IO.IStorageService))
                    {
                        var mock = new Mock<TubeContracts.IO.IStorageService>();
                        mock.As<IService>().Setup(m => m.ServiceType).Returns(ServiceType.StorageService);
                        storage = (IService)mock.Object;
                        ServiceExtensions.Register(storage);
                    }
                    tsProductionData.Instance = new tsProductionData();
                }
                repeatsShown = tsProductionData.Instance.NumberOfRepeatsToShowInLiveView;
                tsProductionData.Instance.NumberOfRepeatsToShowInLiveView = 1;
                updater = new StrobeWindowUpdater();
                var shown = new List<int>();
                var firstShown = new ManualResetEventSlim();
                var allQueued = new ManualResetEventSlim();
                var defectShown = new ManualResetEventSlim();
                updater.ViewUpdated += (view, waste) =>
                {
                    shown.Add(waste.RepeatIndex);
                    firstShown.Set();
                    // The painter waits here until the later repeats are queued.
                    allQueued.Wait(5000);
                    if (waste.RepeatIndex == 4)
                        defectShown.Set();
                };

                updater.UpdateLiveImage(Repeat(1, InspectionDefectType.NoDefect));
                Assert.True(firstShown.Wait(5000));
                updater.UpdateLiveImage(Repeat(2, InspectionDefectType.NoDefect));
                updater.UpdateLiveImage(Repeat(3, InspectionDefectType.NoDefect));
                updater.UpdateLiveImage(Repeat(4, InspectionDefectType.InspectionDefect));
                allQueued.Set();

                Assert.True(defectShown.Wait(5000));
                Assert.Equal(new[] { 1, 4 }, shown);
            }
            finally
            {
                updater?.Stop();
                if (tsProductionData.Instance != null)
                    tsProductionData.Instance.NumberOfRepeatsToShowInLiveView = repeatsShown;
                if (production == null)
                {
                    tsProductionData.Instance?.Dispose();
                    tsProductionData.Instance = null;
                }
                if (storage != null)
                    ServiceExtensions.Services.Unregister(storage);
                ServiceExtensions.Services.Unregister(monitoring);
                if (previousMonitoring != null)
                    ServiceExtensions.Register(previousMonitoring);
            }
        }

        private static LiveWindowUpdateInfo Repeat(int index, InspectionDefectType defectType)
        {
            var settings = new Mock<IRepeatSettings>();
            var repeat = new Mock<IRegisteredRepeat>();
            repeat.Setup(r => r.RepeatIndex).Returns(index);
            repeat.Setup(r => r.RepeatSettings).Returns(settings.Object);
            var result = new Mock<JalbeNix.ServiceRegistry.IInspectionResult>();
            result.Setup(r => r.DefectType).Returns(defectType);
            result.Setup(r => r.RegisteredRepeat).Returns(repeat.Object);
            return new LiveWindowUpdateInfo(repeat.Object, result.Object, null, false);
        }
    }
}

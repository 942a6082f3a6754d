using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Brilato.Core;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Data;
using JalbeNix.Vision.Enums;
using JalbeNix.Vision.Settings;
using Moq;
using PerformanceMonitoring;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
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
            using var services = new RegisteredServices();
            services.Create(ServiceType.SvcPerformanceMonitoring, () => new NullPerformanceMonitoringService());
            var production = tsProductionData.Instance;
            StrobeWindowUpdater updater = null;
            int repeatsShown = 0;
            try
            {
                if (production == null)
                {
                    // The production data subscribes to the storage service's job loads.
                    if (!(ServiceExtensions.Services[ServiceType.StorageService] is TubeContracts.IO.IStorageService))
                        services.Add(new Mock<TubeContracts.IO.IStorageService>(), ServiceType.StorageService);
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
            }
        }

        /// <summary>
        /// The start's camera thread, with a camera of the test's own: its stripes go into the striped
        /// ring buffer and on as inspection tasks, the camera info service reports their rising lines
        /// and their signal lines; when the camera delivers nothing the machine stops, and the next
        /// stripe carries the stop.
        /// </summary>
        [Fact]
        public void StripesOfTheStartsCameraThreadReachTheRingBufferAndTheCameraInfoService()
        {
            using var camera = new TestCamera();
            var info = camera.CameraInfo;
            var lines = new BlockingCollection<long>();
            var stopped = new ManualResetEventSlim();
            info.AcquiredLine += s => lines.Add(s.Line);
            info.MachineStopped += (s, e) => stopped.Set();
            long n = camera.StripeLines;

            camera.Queue(0xFF000001, 0xFF000002, 0xFF000003);

            Assert.Equal(new[] { n, 2 * n, 3 * n }, Take(lines, 3));
            Assert.Equal(0xFF000002u, camera.RingBufferPixel(n));
            Assert.True(SpinWait.SpinUntil(() => camera.TasksUpTo() == 3 * n, 5000));
            Assert.Equal(n + 5, info.QuerySignalLine(n + 5));
            Assert.Equal(-1, info.QuerySignalLine(3 * n + 1));
            Assert.True(stopped.Wait(5000));
            Assert.Equal((false, 3 * n), (info.MachineRunning, info.LastMachineStop.StopCameraLine));

            camera.Queue(0xFF000004);

            Assert.Equal(new[] { 4 * n }, Take(lines, 1));
            Assert.True(info.MachineRunning);
            Assert.True(info.HasStripeInfos(3 * n, n, StripeInfoType.MachineWasStopped));
            Assert.Empty(info.GetStripeInfos(0, 3 * n));
            Assert.Equal(4, camera.Unlocks);
        }

        /// <summary>
        /// Live view off and on, as the main window asks the camera info service: the camera thread
        /// stops the camera and reports it, starts it again, and the next stripe carries the pause.
        /// </summary>
        [Fact]
        public void TheCameraInfoServicePausesAndResumesTheCameraThread()
        {
            using var camera = new TestCamera();
            var info = camera.CameraInfo;
            var events = new BlockingCollection<string>();
            var lines = new BlockingCollection<long>();
            info.CameraPausing += (s, e) => events.Add("pausing");
            info.CameraPaused += (s, e) => events.Add("paused");
            info.CameraResumed += (s, e) => events.Add("resumed");
            info.AcquiredLine += s => lines.Add(s.Line);
            Assert.True(SpinWait.SpinUntil(() => tsProductionData.Instance.CameraAcquisitionEnabled, 5000));

            info.PauseCamera();
            Assert.Equal(new[] { "pausing", "paused" }, Take(events, 2));
            Assert.False(tsProductionData.Instance.CameraAcquisitionEnabled);
            camera.Device.Verify(d => d.StopDevice(), Times.Once);

            info.StartCamera();
            Assert.Equal(new[] { "resumed" }, Take(events, 1));
            Assert.True(tsProductionData.Instance.CameraAcquisitionEnabled);
            camera.Device.Verify(d => d.StartDevice(), Times.Exactly(2));

            camera.Queue(0xFF000001);
            Assert.Equal(new long[] { camera.StripeLines }, Take(lines, 1));
            Assert.True(info.HasStripeInfos(0, camera.StripeLines, StripeInfoType.CameraWasPaused));
        }

        /// <summary>
        /// A stripe stored before the one ahead of it is not post processed then; the next stripe
        /// that carries a stripe info (sent at once) post processes it, in order, before itself.
        /// </summary>
        [Fact]
        public void AnImmediateStripePostProcessesTheStripesLeftUnnotifiedBeforeIt()
        {
            var production = tsProductionData.Instance;
            using var services = new RegisteredServices();
            try
            {
                if (production == null)
                {
                    if (!(ServiceExtensions.Services[ServiceType.StorageService] is TubeContracts.IO.IStorageService))
                        services.Add(new Mock<TubeContracts.IO.IStorageService>(), ServiceType.StorageService);
                    tsProductionData.Instance = new tsProductionData();
                }
                var zero = new CamLineCounters(1);
                var a = new CamLineCounters(zero, new[] { 0 }, new ISimpleCameraStripe[1], new List<StripeInfo>(), 100, 1);
                var b = new CamLineCounters(a, new[] { 0 }, new ISimpleCameraStripe[1], new List<StripeInfo>(), 100, 2);
                var c = new CamLineCounters(b, new[] { 0 }, new ISimpleCameraStripe[1], new List<StripeInfo> { new StripeInfo() }, 100, 3);
                var postProcessed = new List<CamLineCounters>();
                LineCounterQueue queue = null;
                // b is queued and stored while a is still being stored, so b finishes first
                queue = new LineCounterQueue(ThreadPriority.Normal, 1, 1,
                    (lines, stripes) => { if (lines[0] == a.Counters[0].CopyStart) queue.Add(b); }, task => { }, postProcessed.Add);
                var reference = new Mock<IReferenceImageService>();
                reference.Setup(r => r.ReferenceImageInfo.IsEmpty).Returns(true);
                var fields = BindingFlags.NonPublic | BindingFlags.Instance;
                typeof(LineCounterQueue).GetField("m_Concurrent", fields).SetValue(queue, false);
                typeof(LineCounterQueue).GetField("m_ReferenceImageService", fields).SetValue(queue, reference.Object);
                typeof(LineCounterQueue).GetField("m_StatisticsService", fields).SetValue(queue, new Mock<IStatisticsInputService>().Object);

                queue.Add(a);
                Assert.Equal(new[] { a }, postProcessed);
                queue.Add(c);
                Assert.Equal(new[] { a, b, c }, postProcessed);
            }
            finally
            {
                if (production == null)
                {
                    tsProductionData.Instance?.Dispose();
                    tsProductionData.Instance = null;
                }
            }
        }

        private static T[] Take<T>(BlockingCollection<T> collection, int count) =>
            Enumerable.Range(0, count).Select(i => collection.TryTake(out var item, 5000) ? item : default).ToArray();

        /// <summary>
        /// The start as in a new process (the services and settings of the tests before are taken out
        /// meanwhile), then its camera thread made again with one camera attached: the test's, whose
        /// stripes (a sensor 32 pixels wide, all used, no white balance) are those it queues, one
        /// colour each; nothing else comes within its timeout.
        /// </summary>
        private sealed class TestCamera : IDisposable
        {
            private delegate AcquisitionResult WaitForImage(TimeSpan timeout, out ICameraStripe stripe);

            private const int Width = 32;
            private readonly BlockingCollection<ICameraStripe> m_Queued = new BlockingCollection<ICameraStripe>();
            private readonly List<Stripe> m_Stripes = new List<Stripe>();
            private readonly List<IService> m_FormerServices = ServicesNow();
            private readonly SettingsIsolation m_FormerSettings;
            private readonly tsMemory m_Memory = tsMemory.Instance;
            private readonly uEyeScanThreadClass m_Thread;
            private long m_TasksUpTo;

            public TestCamera()
            {
                m_FormerServices.ForEach(ServiceExtensions.Services.Unregister);
                m_FormerSettings = new SettingsIsolation();
                var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/NoSplash" } }));
                // No camera here: the start's camera thread stands in Vision, not started.
                Assert.IsType<uEyeScanThreadClass>(Vision.Instance);
                Assert.False(tsProductionData.CameraInitializedOK);
                CameraInfo = (ICameraInfoService)ServiceExtensions.Services[ServiceType.CameraInfo];

                Device.Setup(d => d.WaitForImage(It.IsAny<TimeSpan>(), out It.Ref<ICameraStripe>.IsAny))
                    .Returns(new WaitForImage((TimeSpan timeout, out ICameraStripe stripe) =>
                        m_Queued.TryTake(out stripe, 20) ? AcquisitionResult.Normal : AcquisitionResult.FrameIssue));
                var loader = new Mock<IDeviceLoader>();
                loader.As<IService>().Setup(l => l.ServiceType).Returns(ServiceType.DeviceLoader);
                loader.Setup(l => l.GetAttachedDevices(It.IsAny<bool>(), It.IsAny<List<string>>())).Returns(new[] { new AttachedDeviceInfo("1", "Test") });
                loader.Setup(l => l.LoadDevice(It.Is<AttachedDeviceInfo>(d => d.SerialNumber == "1"), DeviceUsage.StripeCamera,
                    It.IsAny<IOverloadHandlerSettings>(), It.IsAny<string>(), ref It.Ref<ProxySettings>.IsAny)).Returns(Device.Object);
                loader.Setup(l => l.GetSensorSize("1")).Returns(new Size(Width, 64));
                ServiceExtensions.Register((IService)loader.Object);

                ((StripeCameraSettings)ServiceExtensions.Settings[SettingsType.StripeCamera]).UseWhiteBalance = false;
                ((HardwareSettings)ServiceExtensions.Settings[SettingsType.Hardware]).CameraSerialNumbers = new[] { "1" };
                ((Brilato.Core.InspectionConfig.ScanModeInspectionSettings)ServiceExtensions.Settings[SettingsType.ScanMode]).SetPadding(0, 0, Width);
                tsMemory.Instance = null;
                Core.ReinitMainMemory();

                m_Thread = (uEyeScanThreadClass)typeof(Program).GetMethod("StartCameraThread", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Assert.Same(m_Thread, Vision.Instance);
                Assert.True(tsProductionData.CameraInitializedOK);
            }

            public Mock<IAcquisitionDevice> Device { get; } = new Mock<IAcquisitionDevice>();

            public ICameraInfoService CameraInfo { get; }

            public int StripeLines => ((IScanModeInspectionSetting)ServiceExtensions.Settings[SettingsType.ScanMode]).CameraStripeHeight_lines;

            public int Unlocks => m_Stripes.Sum(s => s.Unlocks);

            public void Queue(params uint[] colours)
            {
                int rows = StripeLines + tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe.Max();
                // All stripes are made before the first is queued: a gap while one is filled would
                // be taken for a machine stop.
                int first = m_Stripes.Count;
                foreach (var colour in colours)
                    m_Stripes.Add(new Stripe(rows * Width, colour, m_Stripes.Count + 1));
                foreach (var stripe in m_Stripes.Skip(first))
                    m_Queued.Add(stripe);
            }

            /// <summary>The first pixel of the ring buffer's row for the line.</summary>
            public uint RingBufferPixel(long line)
            {
                var ring = tsMemory.Instance.StripedBitmapRingBuffer;
                return (uint)Marshal.ReadInt32(ring.MemoryPtr + (int)((line & ring.CircularRowsMask) * ring.Stride));
            }

            /// <summary>The last line of the inspection tasks sent so far.</summary>
            public long TasksUpTo()
            {
                while (SequentialTasks.ConcurrentTasks.TryTake(out var task))
                    if (task is NormalInspectionTask normal)
                        m_TasksUpTo = Math.Max(m_TasksUpTo, normal.StripeInfo.Stop);
                return m_TasksUpTo;
            }

            public void Dispose()
            {
                m_Thread.StopCameraThread(out _, out _, false);
                Vision.SetThreadClassObject(null);
                TasksUpTo();
                m_Stripes.ForEach(s => s.Dispose());
                tsMemory.Instance.Dispose();
                tsMemory.Instance = m_Memory;
                ServicesNow().ForEach(ServiceExtensions.Services.Unregister);
                m_FormerServices.ForEach(ServiceExtensions.Register);
                m_FormerSettings.Dispose();
            }

            private static List<IService> ServicesNow() =>
                Enum.GetValues(typeof(ServiceType)).Cast<ServiceType>().Select(t => ServiceExtensions.Services[t]).OfType<IService>().Distinct().ToList();
        }

        /// <summary>A stripe of one colour that counts its unlocks.</summary>
        private sealed class Stripe : ICameraStripe, IDisposable
        {
            public int Unlocks;

            public Stripe(int pixels, uint colour, long ticks)
            {
                Data = Marshal.AllocHGlobal(pixels * 4);
                for (int i = 0; i < pixels; i++)
                    Marshal.WriteInt32(Data, i * 4, (int)colour);
                TimeStamp = TimeSpan.FromTicks(ticks);
            }

            public IntPtr Data { get; }

            public TimeSpan TimeStamp { get; }

            public void Unlock() => Interlocked.Increment(ref Unlocks);

            public void Dispose() => Marshal.FreeHGlobal(Data);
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

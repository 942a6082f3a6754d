/*
 * Tests how the camera service counts camera errors and ranks them by the status settings, which
 * camera it calls the worst, the status window's view model, the start's report on cameras, and
 * which driver assemblies the dynamic loader accepts. Fake drivers are put into the service's
 * private loader field by reflection. The fake devices they load raise error codes on request.
 * Each test registers its own status settings in the constructor and removes them in Dispose,
 * because the service reads them from the process-wide registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using JalbeNix.CameraStatus.Configuration;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Data;
using JalbeNix.Vision.DriverContracts;
using JalbeNix.Vision.Enums;
using JalbeNix.Vision.Services;
using JalbeNix.Vision.Settings;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// The camera service reads the status settings from the process-wide registry, which the
    /// start test fills too, so these tests run alone.
    /// </summary>
    [CollectionDefinition(nameof(CameraServiceTests), DisableParallelization = true)]
    public class CameraServiceCollection
    {
    }

    [Collection(nameof(CameraServiceTests))]
    public class CameraServiceTests : IDisposable
    {
        private readonly CameraStatusSettings m_settings = new CameraStatusSettings
        {
            ErrorEntries = new List<string> { "E" },
            WarningEntries = new List<string> { "W" },
            InfoEntries = new List<string> { "I" },
            EntriesToIgnore = new List<string> { "X" }
        };

        /// <summary>
        /// xUnit builds a new instance for each test, so each test registers its settings afresh.
        /// </summary>
        public CameraServiceTests()
        {
            m_settings.Register();
        }

        /// <summary>
        /// Removing the settings keeps them from reaching later tests through the shared registry.
        /// </summary>
        public void Dispose()
        {
            ServiceExtensions.Settings.Remove(m_settings);
        }

        [Fact]
        public void ErrorsAreCountedAndClassifiedByTheStatusSettings()
        {
            var (service, devices) = LoadCameras("1");

            foreach (var code in new[] { "W", "W", "I", "X", "U" })
                devices[0].Raise(code);

            var errors = service.AllCameraErrors["1"].ToDictionary(e => e.ErrorCode);
            // E is listed with count 0 though it was never raised. X, an ignored code, is absent.
            // The assertion also checks the order E, W, I, U.
            Assert.Equal(new[] { "E", "W", "I", "U" }, errors.Keys);
            Assert.Equal((CameraErrorSeverity.Error, 0), (errors["E"].Severity, errors["E"].Count));
            Assert.Equal((CameraErrorSeverity.Warning, 2), (errors["W"].Severity, errors["W"].Count));
            Assert.Equal((CameraErrorSeverity.Info, 1), (errors["I"].Severity, errors["I"].Count));
            // U is in none of the lists and is counted as an error.
            Assert.Equal((CameraErrorSeverity.Error, 1), (errors["U"].Severity, errors["U"].Count));
            // E has count 0, and the next test shows that a zero count does not raise the level,
            // so U alone sets it to Error.
            Assert.Equal(CameraStatusErrorLevel.Error, service.ErrorLevel);
        }

        [Fact]
        public void WorstCameraIsTheLatestToReachTheWorstLevel()
        {
            var (service, devices) = LoadCameras("1", "2");
            var steps = new[] { (0, "W", CameraStatusErrorLevel.Warning, "1"), (1, "I", CameraStatusErrorLevel.Warning, "1"),
                (1, "W", CameraStatusErrorLevel.Warning, "2"), (0, "E", CameraStatusErrorLevel.Error, "1"),
                (1, "W", CameraStatusErrorLevel.Error, "1") };

            foreach (var (device, code, level, worst) in steps)
            {
                devices[device].Raise(code);
                Assert.Equal((level, worst), (service.ErrorLevel, service.WorstCamera));
            }
        }

        [Fact]
        public void StatusWindowModelSplitsTheCountsBySeverityAndResets()
        {
            var (service, devices) = LoadCameras("1");
            devices[0].Raise("I");
            devices[0].Raise("W");
            // The view model is a shared singleton, so the entries are set here before each use.
            var model = JalbeNix.CameraStatus.UI.ViewModel.Instance;
            model.AllEntries = service.AllCameraErrors["1"];

            model.UpdateStatus();
            // HasErrors is false because E, though listed, has count 0.
            Assert.Equal((false, true, true), (model.HasErrors, model.HasWarnings, model.HasInformations));
            Assert.Equal(new[] { "I" }, model.Informations.Select(e => e.ErrorCode));

            // Reset clears the warning and information flags that UpdateStatus set.
            model.Reset();
            Assert.Equal((false, false), (model.HasWarnings, model.HasInformations));
        }

        [Fact]
        public void NoCameraIsAttachedHereAndTheStartSaysSo()
        {
            // The layout keeps only the message text, so the assertions match plain strings.
            var log = new MemoryTarget { Layout = "${message}" };
            SimpleConfigurator.ConfigureForTargetLogging(log, LogLevel.Info);
            try
            {
                var service = new CameraService();
                // ReportCameras is private and static, so it is invoked by reflection with a new
                // service.
                typeof(TubeScan.Program).GetMethod("ReportCameras", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { service });

                Assert.Contains(log.Logs, l => l.StartsWith("Camera drivers: ") && l.Contains("mv.impact.acquire.dll"));
                // Nothing is attached to the machine running the tests, so the report says so.
                Assert.Contains("No camera attached", log.Logs);
            }
            finally
            {
                // Dropping the configuration keeps the memory target from collecting messages in
                // later tests.
                LogManager.Configuration = null;
            }
        }

        /// <summary>
        /// A camera service with one driver that has these cameras attached, all loaded.
        /// </summary>
        private static (CameraService, List<FakeDevice>) LoadCameras(params string[] serials)
        {
            var service = new CameraService();
            var driver = new InstalledDriver();
            // This replaces the service's loaders with the one fake driver, so only the serials
            // given here are attached.
            typeof(CameraService).GetField("m_deviceLoaders", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, new IDriverDeviceLoader[] { driver });
            driver.Attached.AddRange(serials.Select(s => new AttachedDeviceInfo(s, "Fake")));
            ProxySettings proxy = null;
            // The devices come back in the order of the serials, so devices[0] is serial "1". The
            // cast holds because FakeDriver.LoadDevice returns a FakeDevice.
            var devices = serials.Select(s => (FakeDevice)service.LoadDevice(new AttachedDeviceInfo(s, "Fake"), DeviceUsage.StripeCamera, null, "", ref proxy)).ToList();
            return (service, devices);
        }

        [Fact]
        public void DriverAssembliesWithoutAValidInstanceAreIgnored()
        {
            // A unique folder keeps each run apart from earlier ones.
            var dir = Path.Combine(Path.GetTempPath(), "cameras" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The copied test assembly holds FakeDriver and its four subclasses.
            File.Copy(typeof(CameraServiceTests).Assembly.Location, Path.Combine(dir, "Test.Camera.dll"));
            // This file has a .dll name but holds no assembly.
            File.WriteAllText(Path.Combine(dir, "Broken.Camera.dll"), "no assembly");

            try
            {
                var loaders = new DynamicLoader(dir).DeviceLoaders.ToList();

                // Among the five types, only InstalledDriver has a static Instance of the loader
                // type and reports itself installed. NotInstalledDriver returns false, one
                // subclass has no Instance, another's Instance is a string, and FakeDriver has
                // none.
                Assert.Equal(new[] { nameof(InstalledDriver) }, loaders.Select(l => l.Name));
            }
            finally
            {
                // The recursive delete also removes the copied files.
                Directory.Delete(dir, true);
            }
        }

        public class InstalledDriver : FakeDriver
        {
            public static IDriverDeviceLoader Instance { get; } = new InstalledDriver();
        }

        public class NotInstalledDriver : FakeDriver
        {
            public static IDriverDeviceLoader Instance { get; } = new NotInstalledDriver();
            public override bool IsInstalled => false;
        }

        public class DriverWithoutInstance : FakeDriver
        {
        }

        public class DriverWithInstanceOfWrongType : FakeDriver
        {
            /// <summary>
            /// Typed as object and holding a string, this Instance is not a driver loader.
            /// </summary>
            public static object Instance { get; } = "driver";
        }

        public class FakeDriver : IDriverDeviceLoader
        {
            /// <summary>
            /// The runtime type name is the one the loader test compares against.
            /// </summary>
            public string Name => GetType().Name;
            public string SettingsDirectory { get; set; }
            /// <summary>
            /// This is the version of the core library's file, used so that a real version is
            /// returned.
            /// </summary>
            public FileVersionInfo InstalledDriverVersion => FileVersionInfo.GetVersionInfo(typeof(object).Assembly.Location);
            public virtual bool IsInstalled => true;
            public List<AttachedDeviceInfo> Attached { get; } = new List<AttachedDeviceInfo>();

            /// <summary>
            /// The live list is returned, so serials added after the driver is put into the service
            /// are seen.
            /// </summary>
            public IEnumerable<AttachedDeviceInfo> GetAttachedDevices(bool showAllDevices) => Attached;

            public IAcquisitionDevice LoadDevice(AttachedDeviceInfo deviceInfo, DeviceUsage deviceUsage,
                IOverloadHandlerSettings overloadHandlerSettings, string settingsFileSuffix, ref ProxySettings proxySettings) => new FakeDevice(deviceInfo.SerialNumber);

            public Size GetSensorSize(string serial) => Size.Empty;
        }

        /// <summary>
        /// An opened camera that only reports the errors a test raises.
        /// </summary>
        private class FakeDevice : IAcquisitionDevice
        {
            public FakeDevice(string serial)
            {
                SerialNumber = serial;
            }

            public event Action<string, CameraErrorType, string, int> CameraErrorOccurred;
            public event Action<DeviceStatus> DeviceStatusChanged;
            public string SerialNumber { get; }
            public string Model => "Fake";
            public DeviceType DeviceType => DeviceType.MV;
            public int DeviceID => 0;
            public Version Firmware => null;
            public Version CurrentDriverVersion => null;
            public ICameraSettings Settings => null;
            public IAcquisitionStatistics Statistics => null;
            public ICameraIO CameraIO => null;
            public II2C I2C => null;
            public bool IsGrayScale => false;
            public IDeviceDefinitions DeviceDefinitions => null;
            public bool DeviceStarted => false;
            public bool HasBuffersInUse => false;
            /// <summary>
            /// Raise passes the serial, DriverError, the code and -1 to the CameraErrorOccurred
            /// handlers, and the service counts the error through them.
            /// </summary>
            public void Raise(string code) => CameraErrorOccurred(SerialNumber, CameraErrorType.DriverError, code, -1);
            public void InitializeImageMemory(int numberOfBuffers, int imageBufferHeight) { }
            /// <summary>
            /// These tests never acquire images, so waiting for one is not supported.
            /// </summary>
            public AcquisitionResult WaitForImage(TimeSpan timeout, out ICameraStripe stripe) => throw new NotSupportedException();
            public void StartDevice() { }
            public void StopDevice() { }
            public void UnlockAllBuffers() { }
            public void ImageRequestReset(string caller = "") { }
            public void SetTimeout(TimeSpan timeout) { }
            public void ExitCamera() { }
            public void ConfigureGPIOForI2C() { }
            public void NotifyDeviceStatusChanged(DeviceStatus status) { }
            public II2C CreateI2cObject(byte i2cDeviceAddress) => null;
            public void RefreshOverloadHandler() { }
            public (int, int) GetCameraBufferStatus() => (0, 0);
            public void Dispose() { }
        }
    }
}

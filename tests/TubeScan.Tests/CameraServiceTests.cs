using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Data;
using JalbeNix.Vision.DriverContracts;
using JalbeNix.Vision.Enums;
using JalbeNix.Vision.Services;
using JalbeNix.Vision.Settings;
using Xunit;

namespace TubeScan.Tests
{
    public class CameraServiceTests
    {
        [Fact]
        public void DriverAssembliesWithoutAValidInstanceAreIgnored()
        {
            var dir = Path.Combine(Path.GetTempPath(), "cameras" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(typeof(CameraServiceTests).Assembly.Location, Path.Combine(dir, "Test.Camera.dll"));
            File.WriteAllText(Path.Combine(dir, "Broken.Camera.dll"), "no assembly");

            var loaders = new DynamicLoader(dir).DeviceLoaders.ToList();

            Assert.Equal(new[] { nameof(InstalledDriver) }, loaders.Select(l => l.Name));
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
            public static object Instance { get; } = "driver";
        }

        public class FakeDriver : IDriverDeviceLoader
        {
            public string Name => GetType().Name;
            public string SettingsDirectory { get; set; }
            public FileVersionInfo InstalledDriverVersion => FileVersionInfo.GetVersionInfo(typeof(object).Assembly.Location);
            public virtual bool IsInstalled => true;
            public List<AttachedDeviceInfo> Attached { get; } = new List<AttachedDeviceInfo>();

            public IEnumerable<AttachedDeviceInfo> GetAttachedDevices(bool showAllDevices) => Attached;

            public IAcquisitionDevice LoadDevice(AttachedDeviceInfo deviceInfo, DeviceUsage deviceUsage,
                IOverloadHandlerSettings overloadHandlerSettings, string settingsFileSuffix, ref ProxySettings proxySettings) => null;

            public Size GetSensorSize(string serial) => Size.Empty;
        }
    }
}

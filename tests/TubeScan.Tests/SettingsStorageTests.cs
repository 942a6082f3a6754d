using System;
using System.IO;
using Brilato.Core;
using Xunit;

namespace TubeScan.Tests
{
    public class SettingsStorageTests : IDisposable
    {
        public class Gains
        {
            public double Gain { get; set; } = 1;
        }

        private readonly string dir = Path.Combine(Path.GetTempPath(), "SettingsStorageTests_" + Guid.NewGuid().ToString("N"));

        public SettingsStorageTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        private string File(string name) => Path.Combine(dir, name);

        [Fact]
        public void BrokenMainFileIsReadFromBackupAndRestored()
        {
            nqSafeSerializationWrapper.SerializeToFile(new Gains { Gain = 5 }, File("Gains.xml"), 1, "settings", true);
            System.IO.File.WriteAllText(File("Gains.xml"), "<settings ver=\"1\"><Gain>");

            Assert.Equal(5, nqSafeSerializationWrapper.DeserializeFromFile<Gains>(dir, "Gains.xml", 1).Gain);
            Assert.Equal(System.IO.File.ReadAllText(File("backup/Gains.xml")), System.IO.File.ReadAllText(File("Gains.xml")));
        }

        [Fact]
        public void BrokenMainAndBackupFailRatherThanGiveDefaults()
        {
            Assert.Equal(1, nqSafeSerializationWrapper.DeserializeFromFileOrDefault<Gains>(dir, "Gains.xml", 1).Gain);
            System.IO.File.WriteAllText(File("Gains.xml"), "broken");
            System.IO.File.WriteAllText(File("backup/Gains.xml"), "broken");
            Assert.Throws<BackupFileRestoreFailedException>(() => nqSafeSerializationWrapper.DeserializeFromFileOrDefault<Gains>(dir, "Gains.xml", 1));
        }
    }
}

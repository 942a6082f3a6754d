/*
 * Tests saving and loading settings files. The first tests use a fresh temp folder each and work
 * through Storage and the serialization wrapper: they create a missing folder, take over files
 * saved under obsolete names, convert an old IO control file, and fall back to or fail on the
 * backup copy. The scope test registers a folder-backed IStorageService and a SettingsService
 * inside a SettingsIsolation. It checks that each settings part is written to the folders its
 * StoreIn scope selects and loads back. The last test runs the whole program against an emptied
 * config folder and writes the former files back afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Brilato.Core;
using Brilato.Core.Services;
using JalbeNix.ServiceRegistry;
using TubeContracts.IO;
using TubeContracts.Serialization.Attributes;
using Xunit;

namespace TubeScan.Tests
{
    public class SettingsStorageTests : IDisposable
    {
        /// <summary>
        /// Gain defaults to 1, which is also the value a missing file yields.
        /// </summary>
        public class Gains
        {
            public double Gain { get; set; } = 1;
        }

        private readonly string dir = Path.Combine(Path.GetTempPath(), "SettingsStorageTests_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Each test gets an empty folder of its own, and Dispose deletes it again.
        /// </summary>
        public SettingsStorageTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        private string File(string name) => Path.Combine(dir, name);

        private string[] XmlFiles(string folder)
        {
            // Only this test's parts: the start registers settings of its own in the same registry.
            var names = Array.ConvertAll(Directory.GetFiles(File(folder), "*Part.xml"), Path.GetFileName);
            // Sorted so the comparison with the expected arrays does not depend on the order in
            // which the file system lists files.
            Array.Sort(names);
            return names;
        }

        /// <summary>
        /// Two older file names of this type; the load test shows which one wins.
        /// </summary>
        [ObsoleteFileName("OlderGains.xml"), ObsoleteFileName("OldGains.xml")]
        public class RenamedGains
        {
            public double Gain { get; set; } = 1;
        }

        [Fact]
        public void AFolderNotMadeYetIsMadeAndSavedInto()
        {
            // The folder "new" does not exist yet; Save creates it and writes a file named after
            // the type.
            var storage = new Storage(new StorageEventArgs(File("new"), StoreIn.System));

            storage.Save(new Gains { Gain = 3 });

            Assert.True(System.IO.File.Exists(File("new/Gains.xml")));
            Assert.Equal(3, ((Gains)storage.Load(typeof(Gains))).Gain);
        }

        [Fact]
        public void ObsoleteFileIsTakenUnderTheCurrentNameOnLoad()
        {
            var storage = new Storage(new StorageEventArgs(dir, StoreIn.System));
            // Both obsolete files exist with different values: 2.5 in OldGains.xml and 7 in
            // OlderGains.xml.
            nqSafeSerializationWrapper.SerializeToFile(new RenamedGains { Gain = 2.5 }, File("OldGains.xml"), 1, "settings", false);
            nqSafeSerializationWrapper.SerializeToFile(new RenamedGains { Gain = 7 }, File("OlderGains.xml"), 1, "settings", false);

            var loaded = (RenamedGains)storage.Load(typeof(RenamedGains));

            // The last name listed is the newest one: it is taken, the older copy is dropped.
            Assert.Equal(2.5, loaded.Gain);
            // After the load, the value lives in RenamedGains.xml, and neither old file is left.
            Assert.True(System.IO.File.Exists(File("RenamedGains.xml")));
            Assert.False(System.IO.File.Exists(File("OldGains.xml")));
            Assert.False(System.IO.File.Exists(File("OlderGains.xml")));
        }

        /// <summary>
        /// A file from before the rewind handling has only the pharma mode flag; taken over, it
        /// makes the double winder.
        /// </summary>
        [Fact]
        public void AnOldIOControlFileInPharmaModeIsTakenOverAsTheDoubleWinder()
        {
            // A file in the old layout with only PharmaMode set to True, saved under the name the
            // load of IOControlSettings reads from this folder.
            System.IO.File.WriteAllText(File("Core_Placement_IOControlSettings.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<settings ver=\"1\" type=\"Brilato.Core.SystemSettings.IOControlSettings\" id=\"1\">\n  <PharmaMode>True</PharmaMode>\n</settings>");
            var io = new Brilato.Core.SystemSettings.IOControlSettings();

            // The loaded settings are assigned into a fresh object, and RewindHandling is checked
            // on that object.
            io.Assign(new Storage(new StorageEventArgs(dir, StoreIn.Job)).Load(typeof(Brilato.Core.SystemSettings.IOControlSettings)));

            Assert.Equal(TubeContracts.Enums.RewindHandling.Angle60DoubleWinder, io.RewindHandling);
        }

        [Fact]
        public void BrokenMainFileIsReadFromBackupAndRestored()
        {
            // Written with the last argument true. The read below still returns 5 after the main
            // file is broken, and a copy under backup/ exists and matches.
            nqSafeSerializationWrapper.SerializeToFile(new Gains { Gain = 5 }, File("Gains.xml"), 1, "settings", true);
            // Truncated XML, which the read cannot take.
            System.IO.File.WriteAllText(File("Gains.xml"), "<settings ver=\"1\"><Gain>");

            Assert.Equal(5, nqSafeSerializationWrapper.DeserializeFromFile<Gains>(dir, "Gains.xml", 1).Gain);
            // The main file is rewritten from the backup, so both files hold the same text.
            Assert.Equal(System.IO.File.ReadAllText(File("backup/Gains.xml")), System.IO.File.ReadAllText(File("Gains.xml")));
        }

        [Fact]
        public void BrokenMainAndBackupFailRatherThanGiveDefaults()
        {
            // No file yet, so the default instance comes back with Gain 1.
            Assert.Equal(1, nqSafeSerializationWrapper.DeserializeFromFileOrDefault<Gains>(dir, "Gains.xml", 1).Gain);
            System.IO.File.WriteAllText(File("Gains.xml"), "broken");
            System.IO.File.WriteAllText(File("backup/Gains.xml"), "broken");
            // With both files unreadable, the call throws instead of returning defaults as it did
            // for the missing file.
            Assert.Throws<BackupFileRestoreFailedException>(() => nqSafeSerializationWrapper.DeserializeFromFileOrDefault<Gains>(dir, "Gains.xml", 1));
        }
    
        public abstract class Part : ISettings
        {
            public int Value { get; set; }
            /// <summary>
            /// Names has a private setter; the attribute lets the serializer write and read the
            /// list anyway, which the check on the reloaded names depends on.
            /// </summary>
            [XmlSerializeNonPublic]
            public List<string> Names { get; private set; } = new List<string>();
            public abstract IEnumerable<SettingsType> Types { get; }
            /// <summary>
            /// The empty accessors mean no change notification is ever raised.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
        }

        /// <summary>
        /// The scope test shows where each scope goes: Machine in the system folder only, Options
        /// in the job folder only, and Both in both folders.
        /// </summary>
        [StoreIn(StoreIn.Machine)]
        public class SystemPart : Part { public override IEnumerable<SettingsType> Types => new[] { SettingsType.Simulation }; }

        [StoreIn(StoreIn.Options)]
        public class JobPart : Part { public override IEnumerable<SettingsType> Types => new[] { SettingsType.SpeedLogger }; }

        [StoreIn(StoreIn.Both)]
        public class BothPart : Part { public override IEnumerable<SettingsType> Types => new[] { SettingsType.TextureInspection }; }

        /// <summary>
        /// One folder per scope, files named after the type; stands in for the storage service.
        /// </summary>
        internal class FolderStorage : IStorage
        {
            private readonly string dir;
            public FolderStorage(string dir) { this.dir = dir; Directory.CreateDirectory(dir); }
            public bool IsValid => true;
            public IStorageEventArgs Info => null;
            /// <summary>
            /// Each type goes to its own file named after the type's short name, with the true
            /// argument that also keeps a backup copy.
            /// </summary>
            public void Save(object toStore) => nqSafeSerializationWrapper.SerializeToFile(toStore, Path.Combine(dir, toStore.GetType().Name + ".xml"), 1, "settings", true);
            public object Load(Type t, params object[] ctorArgs) => nqSafeSerializationWrapper.DeserializeFromFile(dir, t.Name + ".xml", 1, t, ctorArgs);
            /// <summary>
            /// The name-based overloads throw; the tests here go through the type-based ones.
            /// </summary>
            public void Save(string fileName, object toStore) => throw new NotSupportedException();
            public T Load<T>(string fileName, params object[] ctorArgs) where T : class => throw new NotSupportedException();
        }

        internal class FolderStorageService : IStorageService
        {
            public FolderStorageService(string dir) { SystemStorage = new FolderStorage(Path.Combine(dir, "system")); JobStorage = new FolderStorage(Path.Combine(dir, "job")); }
            public event Action<IStorage> JobLoad, JobSave, OrderLoad, OrderSave, RollLoad, RollSave, SystemLoad, SystemSave;
            public event Action<IStorage, IStorage> JobNameChanged, BeforeLoad, AfterLoad, BeforeSave, AfterSave;
            /// <summary>
            /// Load raises the system event before the job event, and Save raises the job event
            /// before the system event. These events are how the registered settings service gets
            /// its settings written and read.
            /// </summary>
            public void Load() { SystemLoad(SystemStorage); JobLoad(JobStorage); }
            public void Save() { JobSave(JobStorage); SystemSave(SystemStorage); }
            public IStorage SystemStorage { get; }
            public IStorage JobStorage { get; }
            public IStorage RollStorage => null;
            public IStorage OrderStorage => null;
            public SerializationState IsDeserializing => SerializationState.No;
            public SerializationState IsSerializing => SerializationState.No;
            public bool ConfigPreinitialized => true;
            public IStorage GetStorage(string path, string jobName) => null;
            public void Backup(string folder, string jobName, string jobFolder = null) { }
            public bool JobIsLoaded => false;
            public string CurrentJobDirectory => null;
            public string CurrentJobName { get; set; }
            public string CurrentDisplayJobName => null;
            public string CurrentReportJobName => null;
            public bool UsingDefaultJob => true;
            public bool Initialized => true;
            public void Initialize() { }
            /// <summary>
            /// Reports the Storage type, so Register puts it in the slot that
            /// LeaveNoSettingsService later empties.
            /// </summary>
            public ServiceType ServiceType => ServiceType.Storage;
        }

        [Fact]
        public void RegisteredSettingsAreSavedAndLoadedInTheirScopes()
        {
            using var isolation = new SettingsIsolation();
            var storage = new FolderStorageService(dir);
            ServiceExtensions.Register(storage);
            var service = new SettingsService();
            service.Initialize();
            var parts = new Part[] { new SystemPart { Value = 1 }, new JobPart { Value = 2 }, new BothPart { Value = 3 } };
            try
            {
                foreach (var part in parts)
                {
                    part.Names.Add("n" + part.Value);
                    // Register adds the part to the process-wide settings, which the settings
                    // service saves on the storage events.
                    part.Register();
                }
                storage.Save();
                // The system folder holds BothPart and SystemPart, and the job folder holds
                // BothPart and JobPart. XmlFiles leaves out files of settings from outside this
                // test.
                Assert.Equal(new[] { "BothPart.xml", "SystemPart.xml" }, XmlFiles("system"));
                Assert.Equal(new[] { "BothPart.xml", "JobPart.xml" }, XmlFiles("job"));

                foreach (var part in parts)
                {
                    // Values and names are cleared, so the asserts after Load can pass only if the
                    // files were read back.
                    part.Value = 0;
                    part.Names.Clear();
                }
                storage.Load();
                Assert.Equal(new[] { 1, 2, 3 }, Array.ConvertAll(parts, p => p.Value));
                Assert.Equal(new[] { "n1", "n2", "n3" }, Array.ConvertAll(parts, p => string.Join(",", p.Names)));
            }
            finally
            {
                // The parts are unregistered and the storage and settings services removed, so
                // later tests register settings without this settings service. The isolation then
                // restores the former settings when the method ends.
                Array.ForEach(parts, p => p.UnRegister());
                SettingsIsolation.LeaveNoSettingsService();
            }
        }
    
        [Fact]
        public void ASettingChangedWhileTheProgramRunsIsSavedAtItsFinish()
        {
            using var isolation = new SettingsIsolation();
            string config = AuxiliaryFunctions.IO.Directories.PathConfig;
            // The settings folder as it was: the runs below write into it.
            var before = Directory.Exists(config) ? Directory.GetFiles(config, "*", SearchOption.AllDirectories).ToDictionary(f => f, System.IO.File.ReadAllBytes) : new Dictionary<string, byte[]>();
            if (Directory.Exists(config)) Directory.Delete(config, true);
            try
            {
                // Changed while the program runs; its finish saves it.
                TubeContracts.Configuration.IUserIOSettings userIO = null;
                bool metricAtStart = false;
                // Called while the program runs: it records Metric as the program set it up and
                // switches it off, giving the finish a change to save.
                var input = new StartTests.InputWhileRunning(() =>
                {
                    userIO = (TubeContracts.Configuration.IUserIOSettings)ServiceExtensions.Settings[SettingsType.UserIO];
                    metricAtStart = userIO.Metric;
                    userIO.Metric = false;
                });
                // Exit code 0 and no failure in the callback. Metric was true at start, with no
                // config files present.
                Assert.Equal(0, StartTests.RunProgram(input, "/NoSplash"));
                Assert.Null(input.Failure);
                Assert.True(metricAtStart);

                // In its file, as the next start reads it.
                var saved = (TubeContracts.Configuration.IUserIOSettings)new Storage(new StorageEventArgs(config, StoreIn.System)).Load(userIO.GetType());
                Assert.False(saved.Metric);
            }
            finally
            {
                // Removes the services the run left registered, then deletes the run's config
                // folder and writes back each former file, creating its folder first.
                SettingsIsolation.LeaveNoSettingsService();
                Directory.Delete(config, true);
                foreach (var file in before)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file.Key));
                    System.IO.File.WriteAllBytes(file.Key, file.Value);
                }
            }
        }
}
}

/*
 * Runs UpdateTask.exe from the test output folder as a child process, with a per-instance temp
 * folder as its working directory, and reads its standard output. The first two tests check that a
 * backup settings folder is copied over a live one only when both exist. The last test calls
 * SettingsControl directly to save, list and delete a versioned config backup in the shared
 * archive folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AuxiliaryFunctions.Configuration;
using AuxiliaryFunctions.IO;
using Xunit;

namespace TubeScan.Tests
{
    public class UpdateTaskTests : IDisposable
    {
        /// <summary>
        /// Created when the instance is built and deleted recursively in Dispose.
        /// </summary>
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        private string RunUpdateTask(string arguments)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateTask.exe");
            var startInfo = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = m_Folder
            };
            using (var process = Process.Start(startInfo))
            {
                // Reading the output to its end before waiting keeps the child from blocking on a
                // full pipe.
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                return output;
            }
        }

        private string MakeFolder(string name, string file, string content)
        {
            // Creates name\sub and returns the name folder; the file sits in sub, so copying must
            // recurse.
            var folder = Directory.CreateDirectory(Path.Combine(m_Folder, name, "sub")).Parent.FullName;
            File.WriteAllText(Path.Combine(folder, "sub", file), content);
            return folder;
        }

        [Fact]
        public void WithBothFoldersTheBackupIsCopiedOverTheLiveSettings()
        {
            var source = MakeFolder("backup", "a.xml", "backup");
            var target = MakeFolder("live", "a.xml", "live");

            // The short options take values in single quotes; the -c text is passed on as the
            // arguments for the program started afterwards.
            var output = RunUpdateTask("-s '" + source + "' -t '" + target + "' -c '/NoSplash /x'");

            Assert.Equal("backup", File.ReadAllText(Path.Combine(target, "sub", "a.xml")));
            Assert.Contains("TubeScan arguments: /NoSplash /x", output);
            // The program to start is looked up in the working folder, where it does not exist.
            Assert.Contains("Could not find " + Path.Combine(m_Folder, "TubeScan.exe"), output);
        }

        [Fact]
        public void WithAFolderMissingNothingIsCopied()
        {
            var target = MakeFolder("live", "a.xml", "live");

            // Mixes the --source=value form with --target followed by a blank; the source folder
            // does not exist.
            var output = RunUpdateTask("--source=" + Path.Combine(m_Folder, "none") + " --target " + target);

            Assert.Equal("live", File.ReadAllText(Path.Combine(target, "sub", "a.xml")));
            Assert.Contains("TargetDirectory: " + target, output);
            Assert.DoesNotContain("copying", output);
        }

        [Fact]
        public void BackupIsSavedListedWithItsVersionAndDeleted()
        {
            var config = MakeFolder("config", "a.xml", "settings");
            // A unique type suffix lets the test find its own row in the shared archive.
            var suffix = "test" + Guid.NewGuid().ToString("N");
            Assert.Equal(string.Empty, SettingsControl.GetVersion(config, false));

            SettingsControl.SaveConfig(config, SettingsControl.GetVersion(config, true), suffix);

            var row = SettingsControl.GetBackupConfigs(Directories.PathConfigArchive).Single(r => r.Type == suffix);
            // The recorded version is the assembly version of SettingsControl.
            Assert.Equal(typeof(SettingsControl).Assembly.GetName().Version.ToString(), row.Version);
            Assert.Equal("settings", File.ReadAllText(Path.Combine(row.Path, "sub", "a.xml")));
            // The archive lies outside m_Folder, so the backup has to be deleted here.
            SettingsControl.DeleteConfig(row.Path);
            Assert.DoesNotContain(SettingsControl.GetBackupConfigs(Directories.PathConfigArchive), r => r.Type == suffix);
        }
    }
}

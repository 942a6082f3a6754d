/*
 * Tests a command-line licensing tool by starting it as a separate process and checking its exit
 * code and standard output, and tests the licence service built from the files it writes. A class
 * fixture makes one key pair in a temporary folder that every test in the class shares. Each test
 * instance gets its own temporary folder for licence files and deletes it on Dispose. Run is the
 * only way the tool is started, and CreateLicense wraps it with a fixed customer and ID list. Some
 * tests read the licence back through LicenseFactory into LicenseServiceImpl with a list of
 * machine IDs, to check validity, per-feature expiry and ID binding.
 */
using System;
using System.Diagnostics;
using System.IO;
using Brilato.Licensing;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// One key pair made by LicenseTool for all tests (a 4096-bit key takes seconds under Mono).
    /// </summary>
    public class LicenseToolKeys : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits without dashes, so each fixture gets a folder
        /// name no other run uses.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "lickeys" + Guid.NewGuid().ToString("N"));

        public LicenseToolKeys()
        {
            Directory.CreateDirectory(Dir);
            // The tool gets only the base path "k"; the tests later read "k.private" and
            // "k.public". If this assert fails, the fixture cannot be built and every test in the
            // class fails.
            Assert.Equal(0, LicenseToolTests.Run($"/CreateKeys /KeyFile {Path.Combine(Dir, "k")}").exitCode);
        }

        public void Dispose()
        {
            // A recursive delete removes the key files along with the folder.
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// LicenseTool.exe run as a program, with keys it makes itself; the program's own licence check.
    /// </summary>
    public class LicenseToolTests : IClassFixture<LicenseToolKeys>, IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test writes its licence into a
        /// folder of its own.
        /// </summary>
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "lictool" + Guid.NewGuid().ToString("N"));
        private readonly string Key;
        private string Lic => Path.Combine(m_Dir, "aTubeScan.license");

        public LicenseToolTests(LicenseToolKeys keys)
        {
            // Key is the base path without an extension; callers append ".private" to sign and
            // ".public" to verify.
            Key = Path.Combine(keys.Dir, "k");
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_Dir, true);
        }

        /// <summary>
        /// Starts LicenseTool.exe from the test output folder without the shell, which redirection
        /// requires. Only standard output is captured.
        /// </summary>
        internal static (int exitCode, string output) Run(string args)
        {
            var tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseTool.exe");
            var info = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var proc = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so a child blocked on a full
                // output pipe cannot deadlock the wait.
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return (proc.ExitCode, output);
            }
        }

        private void CreateLicense(string extra)
        {
            var (code, output) = Run($"/CreateLicense /KeyFile {Key}.private /LicenseFile {Lic} /Customer ACME /LicenseIDs ID1,Id2 {extra}");
            Assert.Equal(0, code);
            // The tool reports success with "Created " followed by the licence path, as its first
            // output.
            Assert.StartsWith("Created " + Lic, output);
        }

        [Fact]
        public void CreatedLicenseListsAsValid()
        {
            CreateLicense("/AddLicenses DeltaE,PdfComparison");
            var (code, output) = Run($"/ListLicenses /LicenseFile {Lic} /KeyFile {Key}.public");
            Assert.Equal(0, code);
            Assert.StartsWith("Valid License:", output);
            Assert.Contains("\"LicenseCustomer\": \"ACME\"", output);
        }

        [Fact]
        public void ChangedFieldOrForeignKeyIsInvalid()
        {
            CreateLicense("/AddLicenses DeltaE");
            var foreignKey = Path.Combine(m_Dir, "foreign.public");
            // A new 1024-bit RSA key exported with ToXmlString(false) holds only public parameters
            // and is unrelated to the fixture's pair, so the signature cannot verify against it.
            File.WriteAllText(foreignKey, new System.Security.Cryptography.RSACryptoServiceProvider(1024).ToXmlString(false));
            Assert.StartsWith("Invalid License:", Run($"/ListLicenses /LicenseFile {Lic} /KeyFile {foreignKey}").output);

            // The customer name is changed after signing; the right public key must still reject
            // the licence.
            File.WriteAllText(Lic, File.ReadAllText(Lic).Replace("ACME", "ACMF"));
            Assert.StartsWith("Invalid License:", Run($"/ListLicenses /LicenseFile {Lic} /KeyFile {Key}.public").output);
        }

        [Fact]
        public void ExpiredLimitedFeatureIsOffAndPermanentOn()
        {
            // PdfComparison is permanent, and DeltaE is limited to 01.01.2020, a date already
            // past, so it is expired.
            CreateLicense("/AddLicenses PdfComparison /AddLimitedLicense DeltaE 01.01.2020");
            // The licence lists "ID1", and the service is given "id1", so the test expects the ID
            // match to ignore case.
            var service = new LicenseServiceImpl(LicenseFactory.ReadLicense(Lic, Key + ".public"), new[] { "id1" });
            Assert.True(service.IsValid);
            Assert.True(service.IsLicenseFeatureEnabled(Licenses.PdfComparison));
            Assert.Equal(LicenseType.NeverExpires, service.GetLicenseType(Licenses.PdfComparison));
            // A feature that never expires reports int.MaxValue days.
            Assert.Equal(int.MaxValue, service.LicenseFeatureDaysAvailable(Licenses.PdfComparison));
            Assert.False(service.IsLicenseFeatureEnabled(Licenses.DeltaE));
            Assert.True(service.LicenseFeatureDaysAvailable(Licenses.DeltaE) < 0);
            Assert.Equal(LicenseType.WithExpirationDate, service.GetLicenseType(Licenses.DeltaE));
            // Barcode is not in the licence at all, so it is off.
            Assert.False(service.IsLicenseFeatureEnabled(Licenses.Barcode));
        }

        [Fact]
        public void LicenseBoundToOtherIdsIsInvalid()
        {
            CreateLicense("/AddLicenses DeltaE");
            // "ID3" is in neither "ID1" nor "Id2", so the whole licence is invalid, and so is
            // every feature in it.
            var service = new LicenseServiceImpl(LicenseFactory.ReadLicense(Lic, Key + ".public"), new[] { "ID3" });
            Assert.False(service.IsValid);
            Assert.False(service.IsLicenseFeatureEnabled(Licenses.DeltaE));
        }

        [Fact]
        public void UnknownCommandPrintsHelpAndFails()
        {
            var (code, output) = Run("/Frobnicate");
            Assert.Equal(1, code);
            Assert.Contains("/CreateLicense", output);
        }

        [Fact]
        public void MigrateWithoutOldLicenseFails()
        {
            // m_Dir holds no old licence; the tool must exit with 1 and write no new licence file.
            var (code, output) = Run($"/MigrateLicense /OldLicenseDir {m_Dir} /KeyFile {Key}.private /LicenseIDs ID1 /LicenseFile {Lic}");
            Assert.Equal(1, code);
            Assert.Contains("Couldn't read old license.", output);
            Assert.False(File.Exists(Lic));
        }

        [Fact]
        public void ProgramWithoutItsKeyIsUnlicensed()
        {
            // A licence for this machine beside the program, signed with a key the program doesn't hold.
            var lic = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testTubeScan.license");
            Assert.Equal(0, Run($"/CreateLicense /KeyFile {Key}.private /LicenseFile {lic} /LicenseIDs {nqCpuID.SystemID} /AddLicenses DeltaE").exitCode);
            // The licence verifies under the fixture's public key, so the program's rejection
            // below comes from the key the program checks with, not from the file.
            Assert.True(new LicenseServiceImpl(LicenseFactory.ReadLicense(lic, Key + ".public"), new[] { nqCpuID.SystemID }).IsValid);
            try
            {
                // Runs the program with empty input and no splash screen, which registers its
                // licence service in the service registry.
                StartTests.RunProgram(new StringReader(""), "/NoSplash");
                var service = (ILicenseService)JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.License];
                Assert.False(service.IsValid);
                Assert.False(service.IsLicenseFeatureEnabled(Licenses.DeltaE));
                Assert.Equal(LicenseType.Disabled, service.GetLicenseType(Licenses.DeltaE));
            }
            finally
            {
                // Cleanup runs even when an assert fails, so the settings service is reset and the
                // licence beside the program is deleted before any later test.
                SettingsIsolation.LeaveNoSettingsService();
                File.Delete(lic);
            }
        }
    }
}

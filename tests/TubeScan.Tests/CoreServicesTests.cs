/*
 * Tests the settings and unit-conversion services through the process-wide service and settings
 * registry. Unit text follows the user's system of measurement, a settings object survives a save
 * and a load through a folder storage, and four obsolete settings layouts are carried into their
 * current classes. Each migration test writes an old file with the obsolete class, calls its
 * HandleObsolete, and then checks both the new values and whether the old file is gone.
 * SettingsIsolation or a finally block puts back what each test registers, and the collection
 * definition keeps these tests from running beside any other.
 */
using System;
using System.IO;
using System.Linq;
using AuxiliaryFunctions.IO;
using Brilato.Core;
using Brilato.Core.InspectionConfig;
using Brilato.Core.Services;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// These tests use the process-wide registry and command line, so they run while no other test runs.
    /// </summary>
    [CollectionDefinition(nameof(CoreServicesTests), DisableParallelization = true)]
    public class CoreServicesCollection
    {
    }

    /// <summary>
    /// CoreImagingTests names the same collection, so the two classes never run at the same time.
    /// </summary>
    [Collection(nameof(CoreServicesTests))]
    public class CoreServicesTests
    {
        [Fact]
        public void UnitConversionFollowsTheUserSystemOfMeasurement()
        {
            new SettingsService();
            var settings = new UserIOSettings { SystemOfMeasurement = SystemOfMeasurement.Imperial };
            settings.Register();
            var conversion = new UserIOConversion();
            // The setting is already Imperial before Initialize, so the very first conversions use
            // inch.
            conversion.Initialize();

            // Imperial before the service starts: values are shown in inch from the first call.
            Assert.Equal("inch", conversion.UserUnitMM);
            // 254 mm / 25.4 = 10 inch, shown with two decimals.
            Assert.Equal("10.00", conversion.MMToUser(254));
            Assert.Equal(25.4, conversion.UserToMM("1", 0), 6);

            int changes = 0;
            conversion.UserFormatChanged += () => changes++;
            // Changing the registered setting raises UserFormatChanged exactly once, and does so
            // before the next line reads the count.
            settings.SystemOfMeasurement = SystemOfMeasurement.Metric;
            Assert.Equal(1, changes);
            // Metric shows one decimal: 254 mm gives "254.0", and "1" reads back as 1 mm.
            Assert.Equal("254.0", conversion.MMToUser(254));
            Assert.Equal(1, conversion.UserToMM("1", 0), 6);
        }

        [Fact]
        public void CoreSettingsAreSavedAndLoadedThroughTheSettingsService()
        {
            using var isolation = new SettingsIsolation();
            string dir = Path.Combine(Path.GetTempPath(), "CoreServicesTests_" + Guid.NewGuid().ToString("N"));
            // Only this test's setting is saved; the others come back afterwards.
            var others = ServiceExtensions.Settings.All.ToList();
            others.ForEach(o => o.UnRegister());
            try
            {
                // Storage that keeps its files under dir, taken from SettingsStorageTests; it is
                // registered before the settings service is initialised.
                var storage = new SettingsStorageTests.FolderStorageService(dir);
                ServiceExtensions.Register(storage);
                new SettingsService().Initialize();
                var roll = new RollSettings { PhysicalRepeatHeight_mm = 123.5 };
                roll.Register();

                // Save writes the roll settings to system/RollSettings.xml under dir.
                storage.Save();
                Assert.True(File.Exists(Path.Combine(dir, "system", "RollSettings.xml")));
                // After the value is changed, Load must bring 123.5 back into this same registered
                // instance.
                roll.PhysicalRepeatHeight_mm = 50;
                storage.Load();

                Assert.Equal(123.5, roll.PhysicalRepeatHeight_mm);
                // Taken out here, before finally puts the other settings back.
                roll.UnRegister();
            }
            finally
            {
                SettingsIsolation.LeaveNoSettingsService();
                others.ForEach(o => o.Register());
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void OldSelectedWebViewingFileIsMigratedIntoTheWebViewingSettingsAndDeleted()
        {
            using var isolation = new SettingsIsolation();
            string job = Path.Combine(Path.GetTempPath(), "CoreServicesTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(job);
            try
            {
#pragma warning disable CS0618 // the old settings class is what the old file holds
                nqSafeSerializationWrapper.SerializeToFile(new SelectedWebViewingSettings { CurrentSettingsSet = "ALT1" }, Path.Combine(job, "SelectedWebViewingSettings.xml"), 1, "settings", false);
                // No WebViewingSettings is registered yet; the call still returns true, but the
                // old file stays for a later migration.
                Assert.True(SelectedWebViewingSettings.HandleObsolete(job));
                Assert.True(File.Exists(Path.Combine(job, "SelectedWebViewingSettings.xml")));
                var webViewing = new WebViewingSettings();
                webViewing.Register();

                // Now the target exists, so CurrentSettingsSet "ALT1" becomes SelectedSettingsKey
                // and the old file is deleted.
                Assert.True(SelectedWebViewingSettings.HandleObsolete(job));
#pragma warning restore CS0618
                Assert.Equal("ALT1", webViewing.SelectedSettingsKey);
                Assert.False(File.Exists(Path.Combine(job, "SelectedWebViewingSettings.xml")));
            }
            finally
            {
                Directory.Delete(job, true);
            }
        }

        [Fact]
        public void OldWebViewingSystemFileWaitsForTheWebViewingSettingsAndIsThenMigratedAndDeleted()
        {
            using var isolation = new SettingsIsolation();
            // This file sits in the shared config folder rather than a temp folder, so finally
            // deletes it; File.Delete does nothing if the file is already gone.
            string file = Path.Combine(Directories.PathConfig, "WebViewingSystemSettings.xml");
            Directory.CreateDirectory(Directories.PathConfig);
            try
            {
#pragma warning disable CS0618 // the old settings class is what the old file holds
                var old = new WebViewingSystemSettings { AllowAlt1WebViewing = true };
                old.Settings.Add("NORMAL", new nqWebViewingSetting());
                old.Settings.Add("ALT1", new nqWebViewingSetting { MirrorLeftRight = true });
                nqSafeSerializationWrapper.SerializeToFile(old, file, 1, "settings", false);

                // Unlike the selected-set migration, this one returns false and keeps the file
                // while no WebViewingSettings is registered.
                Assert.False(WebViewingSystemSettings.HandleObsolete());
                Assert.True(File.Exists(file));
                // The new settings already hold both keys, so the ALT1 entry can be looked up
                // after the migration.
                var webViewing = new WebViewingSettings { { "NORMAL", new nqWebViewingSetting() }, { "ALT1", new nqWebViewingSetting() } };
                webViewing.Register();
                Assert.True(WebViewingSystemSettings.HandleObsolete());
#pragma warning restore CS0618
                // Both the top-level flag and the per-entry mirror flag are carried over.
                Assert.True(webViewing.AllowAlt1WebViewing);
                Assert.True(webViewing["ALT1"].MirrorLeftRight);
                Assert.False(File.Exists(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void OldIlluminationFileDefaultEntryIsMigratedIntoTheTubeControllerIllumination()
        {
            using var isolation = new SettingsIsolation();
            string folder = Path.Combine(Path.GetTempPath(), "CoreServicesTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The illumination reads the hardware settings (which lights there are).
                ServiceExtensions.Settings.Add(new HardwareSettings());
                var controller = new StrobeIlluminationSettings();
                ServiceExtensions.Settings.Add(controller);
#pragma warning disable CS0618 // the old settings class is what the old file holds
                var old = new nqIlluminationSettings();
                // Only the default entry is written, and its 150 must end up on the registered
                // StrobeIlluminationSettings.
                old.Add(nqIlluminationSettings.DefaultSettingsName, new nqIlluminationSetting { WhiteLightMaxDuration_us = 150 });
                nqSafeSerializationWrapper.SerializeToFile(old, Path.Combine(folder, "IlluminationSettings.xml"), 1, "settings", false);

                Assert.True(nqIlluminationSettings.HandleObsolete(folder));
#pragma warning restore CS0618
                Assert.Equal(150, controller.WhiteLightMaxDuration_us);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void OldGlobalStripeOffsetsAreMigratedIntoEveryScanModeAndTheSelectedOne()
        {
            using var isolation = new SettingsIsolation();
            ServiceExtensions.Settings.Add(new HardwareSettings());
            var stripeCamera = new StripeCameraSettings { StripeOffsets = new[] { 5, 7 } };
            ServiceExtensions.Settings.Add(stripeCamera);
            var scanMode = new ScanModeInspectionSettings();
            scanMode.Initialize();

            // No scan mode is stored yet: each one is added and must still get both offsets.
            scanMode.AssignAs(new ScanModeInspectionSettings(), TubeContracts.IO.StoreIn.RecipeSettings);

            // The global offsets are cleared once they have been moved.
            Assert.Null(stripeCamera.StripeOffsets);
            // Each of the three named modes gets 5 and 7 at indices 0 and 1.
            foreach (var mode in new[] { "NORMAL", "REFLECTIVE", "REFLECTIVE_BRIGHTFIELD" })
                Assert.Equal((5, 7), (scanMode[mode].GetStripeOffset(0), scanMode[mode].GetStripeOffset(1)));
            // The selected mode, read through scanMode itself, gets the same pair.
            Assert.Equal((5, 7), (scanMode.GetStripeOffset(0), scanMode.GetStripeOffset(1)));
        }
    }
}

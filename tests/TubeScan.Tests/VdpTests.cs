/*
 * Covers the variable data checks. VDPRecordDatabase matches read codes against a CSV file,
 * CSVBarcodeReader replays a CSV file as barcode results, and VDPDatabaseService loads a
 * configured database and writes result files when the storage raises RollSave.
 * WithDatabaseService registers mocked zone settings, a storage service and a message service in
 * the shared registries. It saves what those registries held before and puts it back in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AuxiliaryFunctions.CommandLineParser;
using Brilato.Core.VDPEmulation;
using Brilato.Core.Services;
using Brilato.Core.VDPValidation;
using JalbeNix.ServiceRegistry;
using Moq;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features.Barcode;
using TubeContracts.Inspection.Features.OCR;
using TubeContracts.IO;
using TubeSystem.Objects.Orders;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so these do not overlap with
    /// CoreServicesTests on the shared registries.
    /// </summary>
    [Collection(nameof(CoreServicesTests))]
    public class VdpTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "VdpTests_" + Guid.NewGuid().ToString("N"));

        public VdpTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Every read is a barcode with ID 1 for roll R1, matching the type that the database tests
        /// register.
        /// </summary>
        private static IVDPResult Read(string code, bool defect = false) => Fake<IVDPResult>.Create(("Data", code), ("TypeName", "Barcode"), ("ID", 1), ("IsDefect", defect),
            ("RollTicket", Fake<IRollTicketInfo>.Create(("RollUniqueID", "R1"))));

        [Fact]
        public void DatabaseAcceptsAKnownCodeOnceAndFlagsUnknownCodesAndRepeats()
        {
            string file = Path.Combine(dir, "codes.csv");
            File.WriteAllText(file, "Code;Name\nA1;first\nB2;second\n");
            var database = new VDPRecordDatabase<dynamic>();
            // DataColumn names the column whose values are matched against read codes.
            database.LoadFile(Fake<IDatabaseZoneSetting>.Create(("DatabaseFile", file), ("Delimiter", ";"), ("Escape", ""), ("DataColumn", "Code")));
            database.RegisterType("Barcode", 1);
            int defects = 0;

            // The first read of a known code succeeds without calling the defect action.
            Assert.Equal(VDPAddResult.Success, database.AddResult(Read("A1"), () => defects++));
            Assert.Equal(0, defects);
            Assert.Equal(VDPAddResult.UnknownCode, database.AddResult(Read("ZZ"), () => defects++));
            Assert.Equal(VDPAddResult.ReadTooOften, database.AddResult(Read("A1"), () => defects++));
            // The unknown code and the repeated A1 each call the defect action once, giving 2.
            Assert.Equal(2, defects);

            // Missing lists known codes never read; here only B2.
            Assert.Equal(new[] { "B2" }, database.Missing.Select(r => r.CodeValue));
            Assert.Contains("ZZ", database.BadResults.Select(r => r.CodeValue));
            // BadResults holds both the unknown code and the repeated read.
            Assert.Contains("A1", database.BadResults.Select(r => r.CodeValue));
        }

        [Fact]
        public void CsvBarcodeEmulationReplaysItsFileInALoop()
        {
            string file = Path.Combine(dir, "barcodes.csv");
            // The DetectionErrorId column supplies each result's DefectCode.
            File.WriteAllText(file, "DetectionErrorId;Data\n0;ABC\n3;DEF\n");
            // Points the barcode emulation at the CSV file through the shared Arguments instance.
            Arguments.Instance.EvaluateArguments(new[] { "/NoMIL:" + file });
            var reader = new CSVBarcodeReader();

            var reads = Enumerable.Range(0, 3).Select(i =>
            {
                var result = Fake<IBarcodeInspectionResult>.Create();
                reader.Process(ref result);
                return (result.Data, result.DefectCode);
            }).ToList();

            Assert.Equal(new[] { "ABC", "DEF" }, reads.Take(2).Select(r => r.Data).OrderBy(d => d));
            // Three reads from two rows: the third equals the first, so the reader wraps around;
            // the sort above means row order is not relied on.
            Assert.Equal(reads[0], reads[2]);
            Assert.Equal((BarcodeDetectionErrorId)3, reads.Single(r => r.Data == "DEF").DefectCode);
        }

        /// <summary>
        /// Runs test with a database service whose one barcode zone looks its codes up in file (alias
        /// "codes"); the registry gets back what it held before.
        /// </summary>
        private static void WithDatabaseService(string file, Action<VDPDatabaseService, Mock<IStorageService>, Mock<IStatusMessageService>> test)
        {
            var connection = new DatabaseConnection { DatabaseAlias = "codes", DatabaseFile = file, Delimiter = ";", Escape = "", DataColumn = "Code" };
            var zone = new Mock<IBarcodeZoneData>();
            // The only barcode zone uses database evaluation with the connection above.
            zone.Setup(z => z.EvaluationLogic).Returns(VariableDataEvaluationLogic.Database);
            zone.Setup(z => z.DatabaseConnection).Returns(connection);
            var barcodes = new Mock<IBarcodeZoneSettings>();
            barcodes.Setup(s => s.Zones).Returns(new List<IBarcodeZoneData> { zone.Object });
            // As<ISettings> lets the same mock be registered as settings keyed by its type.
            barcodes.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.BarcodeZoneSettings });
            var numbers = new Mock<INumberRecognitionZoneSettings>();
            numbers.Setup(s => s.Zones).Returns(new List<INumberRecognitionZoneData>());
            numbers.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.NumberRecognitionZoneSettings });
            var storage = new Mock<IStorageService>();
            storage.As<IService>().Setup(s => s.ServiceType).Returns(ServiceType.Storage);
            var messages = new Mock<IStatusMessageService>();
            messages.As<IService>().Setup(s => s.ServiceType).Returns(ServiceType.StatusMessage);
            // Saved before anything is registered; null entries are skipped when restoring.
            var formerSettings = new[] { ServiceExtensions.Settings[SettingsType.BarcodeZoneSettings], ServiceExtensions.Settings[SettingsType.NumberRecognitionZoneSettings] };
            var formerServices = new[] { ServiceType.Storage, ServiceType.StatusMessage, ServiceType.VDPDatabaseService }.Select(t => ServiceExtensions.Services[t] as IService).ToList();
            ServiceExtensions.Settings.Add(barcodes.As<ISettings>().Object);
            ServiceExtensions.Settings.Add(numbers.As<ISettings>().Object);
            ServiceExtensions.Register(storage.As<IService>().Object);
            ServiceExtensions.Register(messages.As<IService>().Object);
            // Created only after the fakes are registered, and initialised below.
            var service = new VDPDatabaseService();
            try
            {
                service.Initialize();
                // The databases load when the inspection is ready (or at once where production data exists).
                Brilato.Core.SystemProvider.Instance.RaiseReadyForInspectionEvent(true);
                test(service, storage, messages);
            }
            finally
            {
                ServiceExtensions.Services.Unregister(service);
                ServiceExtensions.Services.Unregister(storage.As<IService>().Object);
                ServiceExtensions.Services.Unregister(messages.As<IService>().Object);
                ServiceExtensions.Settings.Remove(barcodes.As<ISettings>().Object);
                ServiceExtensions.Settings.Remove(numbers.As<ISettings>().Object);
                // Re-registers the services that were there before the test.
                formerServices.Where(s => s != null).ToList().ForEach(ServiceExtensions.Register);
                foreach (var settings in formerSettings.Where(s => s != null))
                    ServiceExtensions.Settings.Add(settings);
            }
        }

        [Fact]
        public void DatabaseServiceWritesTheRollsResultFilesWhenTheRollIsSaved()
        {
            string file = Path.Combine(dir, "codes.csv");
            // B2 appears twice, so its second row is a duplicate input.
            File.WriteAllText(file, "Code;Name\nA1;first\nB2;second\nB2;again\n");
            WithDatabaseService(file, (service, storage, messages) =>
            {
                var database = service.GetDatabase("codes");
                Assert.Equal(VDPAddResult.Success, database.AddResult(Read("A1"), null));
                Assert.Equal(VDPAddResult.UnknownCode, database.AddResult(Read("ZZ", true), null));

                var roll = new RollTicket(dir) { RollID = "R-1", RollUniqueID = "SN1_R-1" };
                var saved = new Mock<IStorage>();
                saved.Setup(s => s.Info).Returns(new RollStorageEventArgs(roll));
                // Raising RollSave with the roll's storage info makes the service write its result
                // files.
                storage.Raise(s => s.RollSave += null, saved.Object);

                // Files are named <RollID>_<alias>_<kind>_VDP.csv in the roll's folder, here R-1
                // and codes.
                Assert.Contains("A1", File.ReadAllText(Path.Combine(dir, "R-1_codes_GoodResults_VDP.csv")));
                Assert.Contains("ZZ", File.ReadAllText(Path.Combine(dir, "R-1_codes_BadResults_VDP.csv")));
                Assert.Contains("second", File.ReadAllText(Path.Combine(dir, "R-1_codes_Missing_VDP.csv")));
                // The second B2 row goes to the duplicates file.
                Assert.Contains("again", File.ReadAllText(Path.Combine(dir, "R-1_codes_DuplicateInputs_VDP.csv")));
            });
        }

        [Fact]
        public void ResultFilesAreWrittenWhenTheDatabaseHasColumnsNamedLikeResultFields()
        {
            // the customer's file carries its own ID column, as the result rows do
            string file = Path.Combine(dir, "codes.csv");
            // The ID column shares its name with the ID field of the result rows.
            File.WriteAllText(file, "Code;ID\nA1;7\nB2;8\n");
            WithDatabaseService(file, (service, storage, messages) =>
            {
                var database = service.GetDatabase("codes");
                Assert.Equal(VDPAddResult.Success, database.AddResult(Read("A1"), null));

                var roll = new RollTicket(dir) { RollID = "R-2", RollUniqueID = "SN1_R-2" };
                var saved = new Mock<IStorage>();
                saved.Setup(s => s.Info).Returns(new RollStorageEventArgs(roll));
                storage.Raise(s => s.RollSave += null, saved.Object);

                Assert.Contains("A1", File.ReadAllText(Path.Combine(dir, "R-2_codes_GoodResults_VDP.csv")));
                Assert.Contains("B2", File.ReadAllText(Path.Combine(dir, "R-2_codes_Missing_VDP.csv")));
            });
        }

        [Fact]
        public void DatabaseThatCannotBeLoadedIsReportedAndLeftOut()
        {
            // The file is never written, so loading it must fail.
            string file = Path.Combine(dir, "missing.csv");
            WithDatabaseService(file, (service, storage, messages) =>
            {
                // A database that failed to load is not handed out under its alias.
                Assert.Null(service.GetDatabase("codes"));
                // Moq's Verify without a count passes when the popup, naming the file and offering
                // OK, was shown at least once.
                messages.Verify(m => m.PopupMessage(It.Is<string>(text => text.Contains(file)), null, null, null, MessageButtons.OK,
                    It.IsAny<TubeContracts.Enums.InteractionWindowStatus>(), null, false));
            });
        }
    }
}

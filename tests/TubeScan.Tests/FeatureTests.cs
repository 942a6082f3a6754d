/*
 * Runs two inspection features against the service registry. The first is a delta-E colour check
 * over two zones. The second is barcode validation, in which reads from a CSV emulation file are
 * looked up in a VDP record database. Use swaps a new service in for one ServiceType and remembers
 * any service that held that type. Dispose then unregisters the new services, re-registers the old
 * ones, disposes the settings isolation and deletes the temporary folder. The collection attribute
 * groups these tests with the core-services tests so that they never run alongside them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using AuxiliaryFunctions.CommandLineParser;
using Brilato.Core;
using Brilato.Core.VDPValidation;
using JalbeNix.DeltaE;
using JalbeNix.DeltaE.Configuration;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features.Barcode;
using TubeContracts.Inspection.Features.DeltaE;
using TubeScan.Inspection;
using Xunit;

namespace TubeScan.Tests
{
    [Collection(nameof(CoreServicesTests))]
    public class FeatureTests : IDisposable
    {
        /// <summary>
        /// Stands for the VDP database service (not in the build yet): the database of one alias.
        /// </summary>
        public class VdpDatabases : IService
        {
            public VDPRecordDatabase<object> Database;
            public ServiceType ServiceType => ServiceType.VDPDatabaseService;
            /// <summary>
            /// Only the alias "codes" is answered; any other alias gets null.
            /// </summary>
            public VDPRecordDatabase<object> GetDatabase(string alias) => alias == "codes" ? Database : null;
        }

        private readonly string dir = Path.Combine(Path.GetTempPath(), "FeatureTests_" + Guid.NewGuid().ToString("N"));
        private readonly SettingsIsolation settings = new SettingsIsolation();
        /// <summary>
        /// registered and before together let Dispose undo every Use call made by the test.
        /// </summary>
        private readonly List<IService> registered = new List<IService>();
        private readonly List<IService> before = new List<IService>();

        public FeatureTests() => Directory.CreateDirectory(dir);

        public void Dispose()
        {
            registered.ForEach(s => s.Unregister());
            before.ForEach(s => s.Register());
            settings.Dispose();
            Directory.Delete(dir, true);
        }

        private T Use<T>(ServiceType type, Func<T> create) where T : IService
        {
            // When the slot holds no IService, nothing is unregistered and nothing is recorded for
            // restoring.
            if (ServiceExtensions.Services[type] is IService old)
            {
                old.Unregister();
                before.Add(old);
            }
            // create runs after the old service has been unregistered, so a factory that registers
            // its own service, as the barcode test's does, finds the slot free.
            var service = create();
            registered.Add(service);
            return service;
        }

        [Fact]
        public void DeltaEFlagsTheZoneWhoseColourIsOutOfTolerance()
        {
            new DeltaESettings { Enabled = true, Tolerance = 3 }.Register();
            var zones = new DeltaEZoneSettings();
            zones.Register();
            zones.Zones = new List<IDeltaEZoneData>
            {
                new DeltaEZoneData { Center = new Point(5, 5), ProcessingColorOnReferenceImage = "#FFC83232" },
                new DeltaEZoneData { Center = new Point(15, 5), ProcessingColorOnReferenceImage = "#FFC83232" },
            };
            var service = Use(ServiceType.DeltaE, () => new DeltaEService());

            // 20 x 10 pixels, B G R A: the left half in the taught red (200, 50, 50) but for a
            // hardly visible step, the right half clearly more orange (200, 90, 50).
            const int width = 20, height = 10;
            var image = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Byte index of pixel (x, y) in the 20-pixel-wide BGRA image is (y * 20 + x) *
                    // 4.
                    int i = (y * width + x) * 4;
                    image[i] = 50; image[i + 1] = (byte)(x < 10 ? 51 : 90); image[i + 2] = 200; image[i + 3] = 255;
                }
            var results = new FeatureInspectionResults();
            // Pinning keeps the array's address valid while Inspect reads it; the finally frees
            // the handle even when Inspect throws.
            var handle = GCHandle.Alloc(image, GCHandleType.Pinned);
            try
            {
                Assert.True(service.IsActive);
                service.Inspect(handle.AddrOfPinnedObject(), 7, 0, false, 0, new System.Drawing.Size(width, height), 0, -1, results, false);
            }
            finally { handle.Free(); }

            // There is one result per zone, in zone order: the zone centred at (5,5) lies in the
            // left half, the one at (15,5) in the right half.
            Assert.Equal(new[] { DeltaEDefectType.NoDefects, DeltaEDefectType.OutOfTolerance }, results.DeltaE.Results.Select(r => r.DefectCode).ToArray());
            // The tolerance of 3 must separate the two zones' measured delta-E values.
            Assert.True(results.DeltaE.Results[1].DeltaE > 3 && results.DeltaE.Results[0].DeltaE < 3);
            // Only the out-of-tolerance zone adds a defect area.
            Assert.Single(results.DefectAreas.Cast<object>());
        }

        [Fact]
        public void BarcodeReadsFromTheCsvEmulationAreValidatedAgainstTheVdpDatabase()
        {
            string codes = Path.Combine(dir, "codes.csv");
            // Semicolon-separated: a header row, then the single known code A1.
            File.WriteAllText(codes, "Code;Name\nA1;first\n");
            string reads = Path.Combine(dir, "reads.csv");
            // Two reads, A1 and ZZ, both with detection error id 0.
            File.WriteAllText(reads, "DetectionErrorId;Data\n0;A1\n0;ZZ\n");
            // Handing the reads file over with /NoMIL: is how this test feeds its CSV rows to the
            // barcode service.
            Arguments.Instance.EvaluateArguments(new[] { "/NoMIL:" + reads });

            // The same connection describes the codes file to the database and is attached to the
            // barcode zone; its alias "codes" is the one VdpDatabases answers.
            var connection = Fake<IDatabaseZoneSetting>.Create(("DatabaseAlias", "codes"), ("DatabaseFile", codes), ("Delimiter", ";"), ("Escape", ""), ("DataColumn", "Code"));
            var database = new VDPRecordDatabase<object>();
            database.LoadFile(connection);
            database.RegisterType(BarcodeService.TypeName, 1);
            Use(ServiceType.VDPDatabaseService, () => { var s = new VdpDatabases { Database = database }; s.Register(); return s; });

            var zones = new BarcodeZoneSettings();
            zones.Register();
            zones.Zones = new List<IBarcodeZoneData>
            {
                Fake<IBarcodeZoneData>.Create(("Width", 10.0), ("Height", 10.0),
                    ("EvaluationLogic", VariableDataEvaluationLogic.VariableDataLookup), ("DatabaseConnection", connection)),
            };
            var service = Use(ServiceType.Barcode, () => new BarcodeService());
            var ticket = Fake<IRollTicketInfo>.Create(("RollUniqueID", "R1"));

            var found = new List<IBarcodeInspectionResult>();
            // Two inspections, at repeats 0 and 1, and two rows in the reads file; the checks
            // below expect A1 and ZZ each exactly once among the collected results.
            for (int repeat = 0; repeat < 2; repeat++)
            {
                Assert.True(service.Inspect(IntPtr.Zero, repeat, ticket, 0, 0, false, 0, new System.Drawing.Size(10, 10), 0, -1, out var results));
                found.AddRange(results);
            }

            var known = (IViewableInspectionResult)found.Single(r => r.Data == "A1");
            var unknown = (IViewableInspectionResult)found.Single(r => r.Data == "ZZ");
            Assert.Equal(VDPAddResult.Success, known.DatabaseResult);
            Assert.False(known.IsDefect);
            Assert.NotEqual(VDPAddResult.Success, unknown.DatabaseResult);
            Assert.True(unknown.IsDefect);
            // The failed lookup is also recorded among the database's bad results.
            Assert.Contains("ZZ", database.BadResults.Select(r => r.CodeValue));
        }
    }
}

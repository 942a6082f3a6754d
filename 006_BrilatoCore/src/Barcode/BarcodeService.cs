/*
 * Each repeat builds one result per configured zone, numbered from 1, and every result starts as a
 * NullBarcodeReader failure, so a zone stays failed unless its reader changes the result through
 * Process. The short Inspect overload calls the full one with no vertical registration, then ORs
 * the codes of failing zones into a mask that goes to the results together with the zone results.
 * Readers live in m_Readers by zone position and persist across repeats. Lookup zones also pass
 * their result to the database that the VDP service returns for the zone's alias.
 */
using AuxiliaryFunctions.CommandLineParser;
using Brilato.Core.VDPEmulation;
using JalbeNix.InspectionFeatureLogic;
using JalbeNix.InspectionFeatureLogic.Logic;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.Drawing;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features;
using TubeContracts.Inspection.Features.Barcode;

namespace Brilato.Core
{
    /// <summary>
    /// Reads the barcode of each barcode zone of the job on every repeat and hands the reads of
    /// zones that look their codes up (VariableDataLookup) to the VDP validation. No reading engine
    /// is part of the program: with <c>NoMIL:&lt;file&gt;</c> on the command line the zones read
    /// through the CSV emulation (<see cref="CSVBarcodeReader"/>); without it every zone reports
    /// <see cref="BarcodeDetectionErrorId.NullBarcodeReader"/>.
    /// </summary>
    public class BarcodeService : InspectionFeatureService
    {
        public const string TypeName = "Barcode";

        private readonly List<IBarcodeReader> m_Readers = new List<IBarcodeReader>();

        public override ServiceType ServiceType => ServiceType.Barcode;

        private static BarcodeSettings Settings => ServiceExtensions.Settings[SettingsType.Barcode] as BarcodeSettings;

        private static IBarcodeZoneSettings ZoneSettings => ServiceExtensions.Settings[SettingsType.BarcodeZones] as IBarcodeZoneSettings;

        /// <summary>
        /// The VDP validation (Brilato.Core.VDPValidation.VDPDatabaseService: GetDatabase(alias)).
        /// </summary>
        private static dynamic VdpDatabases => ServiceExtensions.Services[ServiceType.VDPDatabaseService];

        public override bool Enabled => Settings != null && Settings.Enabled;

        public override bool HasZones => ZoneSettings != null && ZoneSettings.Zones.Count > 0;

        public override void ClearAllZones()
        {
            ZoneSettings.Zones = new List<IBarcodeZoneData>();
        }

        public void Inspect(IntPtr image, int repeatIndex, IRollTicketInfo rollTicket, int registrationX, bool rotate, int unusedPixels, Size size,
            long topLine, long circularRowsMask, IFeatureInspectionResults results, bool hasDefects)
        {
            // repeatIndex goes in as the repeat count and registrationY is fixed at 0, so only a
            // horizontal shift moves the zone rectangles here.
            Inspect(image, repeatIndex, rollTicket, registrationX, 0, rotate, unusedPixels, size, topLine, circularRowsMask, out var zoneResults);
            var mask = FlagedMasks<BarcodeDetectionErrorId>.Empty;
            foreach (var zoneResult in zoneResults)
            {
                // The cast holds because the full overload only creates BarcodeInspectionResult
                // objects, unless a reader replaces the result through its ref parameter.
                if (((FeatureZoneResult)zoneResult).IsDefect)
                {
                    // Each failing zone adds its code with a new LaneImageMask, so the mask
                    // records which error kinds occurred in this repeat.
                    mask.Or(zoneResult.DefectCode, new LaneImageMask());
                }
            }
            results.SetZoneResults<BarcodeDetectionErrorId>(zoneResults, zoneResults.Length, mask);
        }

        /// <summary>
        /// Reads every zone (zone rectangle moved by the registration) and validates the reads of
        /// lookup zones against their VDP database. True when the zones were inspected.
        /// </summary>
        public bool Inspect(IntPtr image, int repeatCount, IRollTicketInfo rollTicket, int registrationX, int registrationY, bool rotate, int unusedPixels, Size size,
            long topLine, long circularRowsMask, out IBarcodeInspectionResult[] results)
        {
            // Missing zone settings give an empty result array, and the method still returns true.
            var zones = ZoneSettings?.Zones ?? new List<IBarcodeZoneData>();
            results = new IBarcodeInspectionResult[zones.Count];
            for (int i = 0; i < zones.Count; i++)
            {
                var zone = zones[i];
                // Example: a zone at X 100.7, Y 40 with registrationX 5 and registrationY 0 is
                // inspected at (105, 40), because each coordinate is truncated to int before the
                // shift is added.
                IBarcodeInspectionResult result = new BarcodeInspectionResult
                {
                    ID = i + 1,
                    Repeat = repeatCount,
                    RollTicket = rollTicket,
                    InspectedRect = new Rectangle((int)zone.X + registrationX, (int)zone.Y + registrationY, (int)zone.Width, (int)zone.Height),
                    DefectCode = BarcodeDetectionErrorId.NullBarcodeReader,
                    Data = "NullBarcodeReader",
                };
                var reader = GetReader(i);
                if (reader != null)
                {
                    // The row stride counts the unused pixels at 4 bytes per pixel: a width of
                    // 1000 with 24 unused pixels gives 4096 bytes per row.
                    reader.SetDecodingImageInfo(size.Width, size.Height, (size.Width + unusedPixels) * 4, image);
                    reader.Process(ref result);
                }
                if (zone.EvaluationLogic == VariableDataEvaluationLogic.VariableDataLookup)
                {
                    // The service is dynamic, so GetDatabase and AddResult bind at run time, and a
                    // null service or a null database skips the validation.
                    var database = VdpDatabases?.GetDatabase(zone.DatabaseConnection?.DatabaseAlias ?? "");
                    database?.AddResult((IVDPResult)result, null);
                }
                results[i] = result;
            }
            return true;
        }

        /// <summary>
        /// The reader of a zone; one for each zone, made on first use.
        /// </summary>
        private IBarcodeReader GetReader(int zone)
        {
            // Without the NoMIL argument no reader is ever created, and every zone keeps its
            // NullBarcodeReader result.
            if (!Arguments.Instance["NoMIL:(.+)"].IsSet)
            {
                return null;
            }
            // The list grows up to the requested index, so the first use of zone 3 creates readers
            // 0 to 3. ClearAllZones leaves these readers in place.
            while (m_Readers.Count <= zone)
            {
                m_Readers.Add(new CSVBarcodeReader());
            }
            return m_Readers[zone];
        }
    }

    /// <summary>
    /// The read of one barcode zone.
    /// </summary>
    public class BarcodeInspectionResult : FeatureZoneResult, IBarcodeInspectionResult, IVDPResult
    {
        public BarcodeDetectionErrorId DefectCode { get; set; }
        public double Angle { get; set; }
        public double BarcodeWidth { get; set; }
        public double BarcodeHeight { get; set; }
        public double CellSize { get; set; }
        public double ApertureSize { get; set; }
        public double GridSizeX { get; set; }
        public double GridSizeY { get; set; }
        public bool Is1DBarcode { get; set; }

        public string TypeName => BarcodeService.TypeName;
        public string DefectDescription => DefectCode.ToString();

        /// <summary>
        /// Any code other than Accepted fails the zone, including the initial NullBarcodeReader.
        /// </summary>
        protected override bool ZoneFailed => DefectCode != BarcodeDetectionErrorId.Accepted;
        public override InspectionDefectType InspectionDefectType => InspectionDefectType.BarcodeDefect;

        public void Assign(IBarcodeInspectionResult source)
        {
            // The shared viewable fields are copied through the base overload first, then the
            // barcode values one by one.
            Assign((IViewableInspectionResult)source);
            DefectCode = source.DefectCode;
            Angle = source.Angle;
            BarcodeWidth = source.BarcodeWidth;
            BarcodeHeight = source.BarcodeHeight;
            CellSize = source.CellSize;
            ApertureSize = source.ApertureSize;
            GridSizeX = source.GridSizeX;
            GridSizeY = source.GridSizeY;
            Is1DBarcode = source.Is1DBarcode;
        }
    }
}

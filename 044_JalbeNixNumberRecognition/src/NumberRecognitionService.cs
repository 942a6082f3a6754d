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
using TubeContracts.Inspection.Features.OCR;

namespace JalbeNix.NumberRecognition
{
    /// <summary>
    /// Reads the printed number of each number recognition zone of the job on every repeat and
    /// hands the reads of zones that look their numbers up (VariableDataLookup) to the VDP
    /// validation. No recognition engine is part of the program: with <c>NoMIL:&lt;file&gt;</c> on
    /// the command line the zones read through the CSV emulation (<see cref="CSVNumberRecognition"/>);
    /// without it every zone reports <see cref="NumberRecognitionErrorId.NullNumberRecognition"/>.
    /// </summary>
    public class NumberRecognitionService : InspectionFeatureService
    {
        public const string TypeName = "NumberRecognition";

        private readonly List<INumberRecognition> m_Readers = new List<INumberRecognition>();

        public override ServiceType ServiceType => ServiceType.NumberRecognition;

        private static NumberRecognitionSettings Settings => ServiceExtensions.Settings[SettingsType.NumberRecognition] as NumberRecognitionSettings;

        private static INumberRecognitionZoneSettings ZoneSettings => ServiceExtensions.Settings[SettingsType.NumberRecognitionZones] as INumberRecognitionZoneSettings;

        /// <summary>
        /// The VDP validation (Brilato.Core.VDPValidation.VDPDatabaseService: GetDatabase(alias)).
        /// </summary>
        private static dynamic VdpDatabases => ServiceExtensions.Services[ServiceType.VDPDatabaseService];

        public override bool Enabled => Settings != null && Settings.Enabled;

        public override bool HasZones => ZoneSettings != null && ZoneSettings.Zones.Count > 0;

        public override void ClearAllZones()
        {
            ZoneSettings.Zones = new List<INumberRecognitionZoneData>();
        }

        public void Inspect(IntPtr image, int repeatIndex, IRollTicketInfo rollTicket, int registrationX, bool rotate, int unusedPixels, Size size,
            long topLine, long circularRowsMask, IFeatureInspectionResults results, bool hasDefects)
        {
            Inspect(image, repeatIndex, rollTicket, registrationX, 0, rotate, unusedPixels, size, topLine, circularRowsMask, out var zoneResults);
            var mask = FlagedMasks<NumberRecognitionErrorId>.Empty;
            foreach (var zoneResult in zoneResults)
            {
                if (((FeatureZoneResult)zoneResult).IsDefect)
                {
                    mask.Or(zoneResult.DefectCode, new LaneImageMask());
                }
            }
            results.SetZoneResults<NumberRecognitionErrorId>(zoneResults, zoneResults.Length, mask);
        }

        /// <summary>
        /// Reads every zone (zone rectangle moved by the registration) and validates the reads of
        /// lookup zones against their VDP database. True when the zones were inspected.
        /// </summary>
        public bool Inspect(IntPtr image, int repeatCount, IRollTicketInfo rollTicket, int registrationX, int registrationY, bool rotate, int unusedPixels, Size size,
            long topLine, long circularRowsMask, out INumberRecognitionResult[] results)
        {
            var zones = ZoneSettings?.Zones ?? new List<INumberRecognitionZoneData>();
            results = new INumberRecognitionResult[zones.Count];
            for (int i = 0; i < zones.Count; i++)
            {
                var zone = zones[i];
                INumberRecognitionResult result = new NumberRecognitionResult
                {
                    ID = i + 1,
                    Repeat = repeatCount,
                    RollTicket = rollTicket,
                    InspectedRect = new Rectangle((int)zone.X + registrationX, (int)zone.Y + registrationY, (int)zone.Width, (int)zone.Height),
                    DefectCode = NumberRecognitionErrorId.NullNumberRecognition,
                    Data = "NullNumberRecognition",
                };
                var reader = GetReader(i);
                if (reader != null)
                {
                    reader.SetDecodingImageInfo(size.Width, size.Height, (size.Width + unusedPixels) * 4, image, rotate);
                    reader.Process(ref result);
                }
                if (zone.EvaluationLogic == VariableDataEvaluationLogic.VariableDataLookup)
                {
                    var database = VdpDatabases?.GetDatabase(zone.DatabaseConnection?.DatabaseAlias ?? "");
                    database?.AddResult((IVDPResult)result, null);
                }
                results[i] = result;
            }
            return true;
        }

        /// <summary>
        /// The recognition of a zone; one for each zone, made on first use.
        /// </summary>
        private INumberRecognition GetReader(int zone)
        {
            if (!Arguments.Instance["NoMIL:(.+)"].IsSet)
            {
                return null;
            }
            while (m_Readers.Count <= zone)
            {
                m_Readers.Add(new CSVNumberRecognition());
            }
            return m_Readers[zone];
        }
    }

    /// <summary>
    /// The read of one number recognition zone.
    /// </summary>
    public class NumberRecognitionResult : FeatureZoneResult, INumberRecognitionResult, IVDPResult
    {
        public NumberRecognitionErrorId DefectCode { get; set; }

        public string TypeName => NumberRecognitionService.TypeName;
        public string DefectDescription => DefectCode.ToString();

        protected override bool ZoneFailed => DefectCode != NumberRecognitionErrorId.NoError;
        public override InspectionDefectType InspectionDefectType => InspectionDefectType.OCRDefect;

        public void Assign(INumberRecognitionResult source)
        {
            Assign((IViewableInspectionResult)source);
            DefectCode = source.DefectCode;
        }
    }

    /// <summary>
    /// Switches the number recognition on.
    /// </summary>
    [StoreIn(StoreIn.VersionControlled)]
    public class NumberRecognitionSettings : TubeContracts.Pattern.NotifyPropertyChanged, IInitializableSettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.NumberRecognition };

        private bool m_Enabled;
        public bool Enabled
        {
            get => m_Enabled;
            set => SetProperty(ref m_Enabled, value);
        }

        public bool Initialized => true;

        public void Initialize() { }
    }

    /// <summary>
    /// The number recognition zones of the job.
    /// </summary>
    [StoreIn(StoreIn.VersionControlled)]
    public class NumberRecognitionZoneSettings : TubeContracts.Pattern.NotifyPropertyChanged, IInitializableSettings, INumberRecognitionZoneSettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.NumberRecognitionZones };

        private List<INumberRecognitionZoneData> m_Zones = new List<INumberRecognitionZoneData>();
        public List<INumberRecognitionZoneData> Zones
        {
            get => m_Zones;
            set { m_Zones = value ?? new List<INumberRecognitionZoneData>(); NotifyPropertyChange(); }
        }

        /// <summary>
        /// Zones without a font name take the default font of the recognition.
        /// </summary>
        public void CheckValidFontNames()
        {
            foreach (var zone in Zones)
            {
                if (string.IsNullOrWhiteSpace(zone.Font))
                {
                    zone.Font = "Arial";
                }
            }
        }

        public bool Initialized => true;

        public void Initialize() { }
    }
}

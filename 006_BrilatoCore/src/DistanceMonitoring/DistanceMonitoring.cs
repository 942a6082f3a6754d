/*
 * Coordinates distance monitoring for the inspection run. A lazily created single instance builds
 * one zone object per configured measurement zone from the current reference image, then measures
 * every zone on each live repeat. CreateZones must run before DoMeasure or ReMeasure have any
 * zones to work on, and Start must set Running before DoMeasure does anything. DoMeasure thins the
 * measurements according to the SkipMeasurements setting and collects failures per lane mask. It
 * keeps the worst failing zone in DefectHistory and writes one CSV line per recorded call. The CSV
 * writer is shared state that Start, ResetCsvFile, RemoveCsvFile, job loading and Dispose create,
 * reset or release.
 */
using Native;
using Brilato.Core.Inspection;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.Features;
using TubeContracts.IO;
using ServiceExtensions = JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core.DistanceMonitoring
{
    public class DistanceMonitoring : IDisposable
    {
        #region Members

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private bool m_disposed;
        /// <summary>
        /// Backing field for Instance; it is set on first access and never cleared in this class.
        /// </summary>
        private static DistanceMonitoring instance;
        /// <summary>
        /// These settings and services are looked up once, when the instance is constructed. A
        /// later replacement of the object in the registry is not seen through these readonly
        /// fields.
        /// </summary>
        private readonly IDistanceMonitoringSettings m_Settings = ServiceExtensions.Settings[SettingsType.DistanceMonitoring] as IDistanceMonitoringSettings;
        private readonly MeasurementSettings m_MeasurementSettings = ServiceExtensions.Settings[SettingsType.Measurements] as MeasurementSettings;
        private readonly IReferenceImageService m_ReferenceImageService = ServiceExtensions.Services[ServiceType.ReferenceImageService] as IReferenceImageService;
        private readonly HardwareSettings m_HardwareSettings = ServiceExtensions.Settings[SettingsType.Hardware] as HardwareSettings;
        private readonly RollSettings m_RollSettings = ServiceExtensions.Settings[SettingsType.RollSettings] as RollSettings;
        private readonly IScanModeInspectionSetting m_ScanModeInspectionSetting = ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;
        private readonly List<DistanceMonitoringZone> zones = new List<DistanceMonitoringZone>();
        /// <summary>
        /// Holds one result slot per allowed zone, indexed by the zone's position in zones.
        /// DoMeasure writes zoneResults[i] for each zone, so the zone count must stay within
        /// MaximumNumberOfZonesAllowed.
        /// </summary>
        private readonly MeasurementResult[] zoneResults;

        /// <summary>
        /// Unlike the readonly fields, these properties query the registry on every access.
        /// </summary>
        private static JalbeNix.ServiceRegistry.ServiceContracts.IJobService JobService { get { return ServiceExtensions.Services[ServiceType.Job] as JalbeNix.ServiceRegistry.ServiceContracts.IJobService; } }

        private static IGlobalInspectionFeatureSettings GlobalInspectionSettings { get { return ServiceExtensions.Settings[SettingsType.GlobalInspection] as IGlobalInspectionFeatureSettings; } }
        private static IQLinkProductionService QLinkProductionService { get { return ServiceExtensions.Services[ServiceType.QLinkProduction] as IQLinkProductionService; } }

        public int ZoneCount { get { return zones.Count; } }

        private static IStorageService StorageService = ServiceExtensions.Services[ServiceType.StorageService] as IStorageService;
        private Brilato.Core.Inspection.CsvFileWriter m_csvFile;

        public System.Collections.Concurrent.ConcurrentStack<DefectHistoryElement> DefectHistory { get; } = new ConcurrentStack<DefectHistoryElement>();

        /// <summary>
        /// Scale factor handed to every zone, which multiplies measured distances by it: the stripe
        /// camera resolution scaled by the height compensation factor, e.g. 0.1 × 1.02 = 0.102.
        /// </summary>
        private double CameraResolution { get { return m_HardwareSettings.StripeCameraResolutionMM * m_ScanModeInspectionSetting.HeightCompensationFactor; } }

        private DistanceMonitoring()
        {
            // Sized by the configured maximum rather than by the current zone count, so the array
            // is allocated once and reused across zone rebuilds.
            zoneResults = new MeasurementResult[m_Settings.MaximumNumberOfZonesAllowed];

            // Every slot is filled up front, so the Clear calls in DoMeasure never meet a null
            // entry.
            InitializeResults();

            // When disabled the job load handler is not subscribed.
            if (!Enabled) return;

            // Enabled is only read here, so enabling monitoring after construction does not add
            // the subscription.
            JobService.JobLoadFinished += OnJobLoadFinished;
        }

        ~DistanceMonitoring()
        {
            // The finalizer path passes false, so the CSV writer, a managed object, is left alone.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls no-ops.
            if (m_disposed)
                return;

            // Free managed resources
            if (disposing && m_csvFile != null)
            {
                m_csvFile.Dispose();
                m_csvFile = null;
            }

            m_disposed = true;
        }

        #endregion

        private void InitializeResults()
        {
            // The unit flag is read once, and every slot uses the same flag.
            bool metric = (ServiceExtensions.Settings[SettingsType.UserIO] as IUserIOSettings).Metric;
            for (int i = 0; i < zoneResults.Length; i++)
            {
                zoneResults[i] = new MeasurementResult(0.0, 0.0, metric);
            }
        }

        public static DistanceMonitoring Instance
        {
            get
            {
                // Created on first access; there is no locking around this check.
                if (instance == null)
                {
                    instance = new DistanceMonitoring();
                }

                return instance;
            }
        }

        /// <summary>
        /// True when any of three sources asks for CSV output: storing for the default job,
        /// production running, or a loaded job.
        /// </summary>
        public bool DoWriteCsvResults { get { return GlobalInspectionSettings.StoreCsvResultsForDefaultJob || QLinkProductionService.IsInProduction || StorageService.JobIsLoaded; } }

        public bool HasZones => m_MeasurementSettings.HasZones;

        public bool Enabled => m_Settings.Enabled;

        public bool IsActive => Enabled && HasZones;

        public bool Running { get; private set; }

        /// <summary>
        /// Has Visible Content
        /// </summary>
        /// <remarks>This function is used to lighten the liveview by checking whether
        /// Distance monitoring is active and there are Zones</remarks>
        public bool HasVisibleContent => m_Settings.Enabled & Running & m_MeasurementSettings.HasZones;

        public bool DoCreateCsvFile
        {
            get
            {
                // All four conditions must hold. A frequency of Nothing turns off the CSV file
                // even when zones exist.
                return Enabled && HasZones
                    && m_Settings.ProtocolEntryFrequency != InspectionResultFileEntryFrequency.Nothing
                    && DoWriteCsvResults;
            }
        }

        public void CreateZones(MeasurementSettings measurementZoneSettings, bool rotate)
        {
            if (!Enabled)
            {
                return;
            }
            // A disabled instance returns before this check, so a null argument only throws when
            // monitoring is enabled.
            if (measurementZoneSettings == null)
            {
                throw new ArgumentNullException(nameof(measurementZoneSettings));
            }

            var zonesFromSettings = measurementZoneSettings.MeasurementZones;
            // On this and the next early return, the previously built zones stay in place, because
            // zones is only cleared in ZonesFromMeasurementData.
            if (zonesFromSettings == null)
            {
                return;
            }

            var reference = m_ReferenceImageService.ReferenceImage as ExclusiveNativeBuffer;
            // A missing reference, a reference of another buffer type, or one with no rows or
            // columns in use all leave the zones unchanged.
            if (reference == null || reference.RowsInUse == 0 || reference.ColumnsInUse == 0)
            {
                return;
            }

            ZonesFromMeasurementData(zonesFromSettings, rotate, reference);

            // On the settings entries, the ReferenceFailed flags are first cleared for all of them
            // and then set for each returned ID. First throws if an ID has no matching entry.
            var zonesWithFailedReference = ProcessReferenceImageProfiles();

            // initialize reference failed flag
            zonesFromSettings.ForEach(x => x.ReferenceFailed = false);

            // createch ref failed flag
            zonesWithFailedReference.ForEach(id => zonesFromSettings.Where(x => x.Id == id).First().ReferenceFailed = true);
        }

        private void ZonesFromMeasurementData(List<MeasurementData> measurementData, bool rotate, ExclusiveNativeBuffer reference)
        {
            // Zones are rebuilt from scratch on every call, so partner lookups only see zones
            // added earlier in this loop.
            zones.Clear();

            foreach (var md in measurementData)
            {
                // Exactly one reticle gives a single zone, which compares against its own previous
                // repeat. Any other count, including zero, gives a dual zone measured against a
                // partner.
                switch (md.Reticles.Count)
                {
                    case 1:
                        zones.Add(new DistanceMonitoringSingleZone(md, reference, rotate));
                        break;
                    default:
                        {
                            if (md.IsMultiZone)
                            {
                                // If an earlier multi-zone entry has the same parent ID, it hands
                                // its partner object to the new zone. With no match, or a match
                                // that is not a dual zone, the new zone builds its own partner.
                                DistanceMonitoringDualZone existingPartner = zones.Where(z => z.ParentID == md.ParentId).FirstOrDefault() as DistanceMonitoringDualZone;
                                zones.Add(new DistanceMonitoringDualZone(md, reference, rotate, existingPartner));
                            }
                            else
                            {
                                zones.Add(new DistanceMonitoringDualZone(md, reference, rotate, null));
                            }
                        }
                        break;
                }
            }
        }

        public void RemoveCsvFile()
        {
            if (m_csvFile == null)
                return;
            try
            {
                // Disposal errors are logged and swallowed. The finally block drops the reference
                // either way, so a later Start creates a fresh writer.
                m_csvFile.Dispose();
            }
            catch (Exception e)
            {
                logger.Error(e, "Csv file dispose error");
            }
            finally
            {
                m_csvFile = null;
            }
        }

        /// <summary>
        /// Processes the reference images profiles.
        /// </summary>
        /// <returns>a list with IDs of zones for which processing failed</returns>
        public List<int> ProcessReferenceImageProfiles()
        {
            // Returns null rather than an empty list when disabled; CreateZones only calls it
            // after its own Enabled check. With no zones, the result is an empty list.
            if (!Enabled)
                return null;

            List<int> zonesWithFailedReference = new List<int>();

            foreach (DistanceMonitoringZone zone in zones)
                if (!zone.ProcessReferenceImageProfiles())
                    zonesWithFailedReference.Add(zone.Id);

            return zonesWithFailedReference;
        }

        public bool ReMeasure(ExclusiveNativeBuffer liveImagePrev, ExclusiveNativeBuffer liveImage,
            int registrationXPrev, int registrationX, double repeatHeightMM)
        {
            bool failed = false;
            // Each zone first measures the previous image with its own registration, then the
            // current image; only the final run's result counts. With no zones, the method returns
            // true.
            foreach (DistanceMonitoringZone zone in zones)
            {
                zone.ReMeasureFirstRun(liveImagePrev, registrationXPrev, CameraResolution, repeatHeightMM);
                MeasurementResult measurementResult = zone.ReMeasureFinalRun(liveImage, registrationX, CameraResolution, repeatHeightMM);
                if (measurementResult.Failed)
                    failed = true;
            }

            return !failed;
        }

        /// <summary>
        /// skipNextMeasurement counts calls within the current skip cycle, and
        /// previousAmountOfMeasurementsToSkip detects a changed setting.
        /// </summary>
        private int skipNextMeasurement = 0;
        private int previousAmountOfMeasurementsToSkip = 0;
        public FlagedMasks<MeasurementFailure> DoMeasure(
            IExclusiveNativeBuffer liveImage,
            int repeatIndex,
            int registrationX,
            bool isInspectionDefect,
            IFeatureInspectionResults featureInspectionResults)
        {

            if (!Running || !Enabled)
                return new FlagedMasks<MeasurementFailure>();

            int csvRepeatIndex = repeatIndex + 1;
            // Each CSV line starts with the one-based repeat and the inspection verdict, e.g.
            // repeatIndex 4 with a defect gives "5;nok".
            StringBuilder csvEntry = new StringBuilder(isInspectionDefect ? $"{csvRepeatIndex};nok" : $"{csvRepeatIndex};ok");
            bool csvWasMeasured = false;

            int amountOfMeasurementsToSkip = m_Settings.SkipMeasurements;
            // A changed SkipMeasurements value restarts the cycle from its first, full
            // measurement.
            if (amountOfMeasurementsToSkip != previousAmountOfMeasurementsToSkip)
                skipNextMeasurement = 0;

            previousAmountOfMeasurementsToSkip = amountOfMeasurementsToSkip;

            bool skipActive = amountOfMeasurementsToSkip > 0;
            bool skip = skipNextMeasurement > 0 && skipActive;
            bool isRigthMeasurementToDo = false;
            // Trace with SkipMeasurements = 2. Call 1 sees a counter of 0, measures fully and sets
            // the counter to 1. Call 2 raises it to 2 and returns empty. Call 3 finds it equal to
            // 2, resets it to 0 and measures without recording. Call 4 starts again like call 1.
            // With a setting of 0, every call is a full measurement.
            if (skip)
            {
                if (skipNextMeasurement == amountOfMeasurementsToSkip)
                {
                    isRigthMeasurementToDo = true;
                    skipNextMeasurement = 0;
                }
                else
                {
                    skipNextMeasurement++;
                    return new FlagedMasks<MeasurementFailure>();
                }
            }
            else if (skipActive)
            {
                skipNextMeasurement++;
            }

            // Slots beyond the current zone count are never overwritten below, so clearing keeps
            // them empty.
            for (int i = 0; i < zoneResults.Length; i++)
            {
                zoneResults[i].Clear();
            }
            DefectHistoryElement worstCase = new DefectHistoryElement();

            FlagedMasks<MeasurementFailure> measurementFailures = new FlagedMasks<MeasurementFailure>();
            for (int i = 0, zoneIndex = zones.Count; i < zoneIndex; i++)
            {
                DistanceMonitoringZone zone = zones[i];

                // Runs for every zone before any measuring, including zones skipped below, so a
                // dual zone checks its partner's hasMeasured flag against this call only.
                zone.ResetHasMeasured();

                // In the unrecorded call, only zones without a partner are measured and their
                // results are discarded below. A DistanceMonitoringSingleZone still stores its
                // latest distance inside its own DoMeasure.
                if (isRigthMeasurementToDo && zone.HasPartner)
                {
                    continue;
                }

                // The roll's physical repeat height goes to every zone. Dual zones ignore it, and
                // single zones use it only when vertical.
                MeasurementResult result = zone.DoMeasure(liveImage, registrationX, CameraResolution, m_RollSettings.PhysicalRepeatHeight_mm);

                if (!isRigthMeasurementToDo)
                {
                    if (result.Failed)
                    {
                        // Lane mask, ID and inspected rectangles are attached only to failing
                        // results; a paired zone gets both ROIs.
                        result.LaneMask = zone.LanesMask;
                        result.ID = zone.Id;

                        result.AddInspectedRect(zone.Roi);

                        if (zone.HasPartner)
                        {
                            result.AddInspectedRect(zone.PartnerRoi);
                        }

                        var thisDefect = new DefectHistoryElement
                        {
                            Repeat = repeatIndex + 1,
                            ZoneId = zone.Id,
                            ErrorCode = result.MeasurementError,
                            Result = result.DifferenceInMillimeter,
                            IconBasedResultData = result.IconBasedMeasurementResult,
                            IconBasedResultDataOfPartner = result.IconBasedMeasurementResultOfPartner,
                            IsAbsolute = zone.IsRepeatLengthMonitor
                        };

                        // The first failure is taken as is, and each later one is weighed against
                        // the current worst.
                        worstCase = csvWasMeasured ? GetMoreRelevantDefect(worstCase, thisDefect) : thisDefect;

                        // From here on, csvWasMeasured means at least one zone failed. It gates
                        // the history push and the zone results, and it is passed to the CSV
                        // writer.
                        csvWasMeasured = true;
                        measurementFailures.Or(result.MeasurementError, zone.LanesMask);
                    }

                    // Stored by zone position for SetZoneResults, whether the zone failed or not.
                    zoneResults[i] = result;
                    // Appends one CSV column group per zone, in zone order, for passing zones too.
                    csvEntry.AppendFormat(";{0}", result.CsvString);
                }
            }

            // The unrecorded call stops here, so nothing goes to history, results or CSV. Its mask
            // is empty, because failures are only added in full measurements.
            if (isRigthMeasurementToDo)
                return measurementFailures;

            if (csvWasMeasured)
            {
                DefectHistory.Push(worstCase);
                // Zone results reach the inspection results only when some zone failed.
                featureInspectionResults.SetZoneResults(zoneResults, zones.Count, measurementFailures);
            }

            // Written for every full measurement while a writer exists, passing or failing.
            m_csvFile?.WriteEntry(csvEntry.ToString(), csvWasMeasured);

            return measurementFailures;
        }

        /// <summary>
        /// The higher error code wins, by MeasurementFailure's numeric order. On equal codes, the
        /// larger signed difference wins and a tie keeps first, e.g. 0.5 beats 0.3 and 0.2 beats
        /// -0.8.
        /// </summary>
        private static DefectHistoryElement GetMoreRelevantDefect(DefectHistoryElement first, DefectHistoryElement second)
        {
            if(first.ErrorCode != second.ErrorCode)
            {
                return first.ErrorCode > second.ErrorCode ? first : second;
            }
            else
            {
                return second.Result > first.Result ? second : first;
            }
        }

        public void Start(List<string> fixedCsvColumns = null, List<string> dynamicCsvColumns = null)
        {
            if (!Enabled)
            {
                return;
            }

            if (DoCreateCsvFile && m_MeasurementSettings.HasZones)
            {
                if (m_csvFile != null)
                {
                    // An existing writer is kept and reset when its column layout and zone count
                    // still match; otherwise it is replaced.
                    if (!m_csvFile.IsCompatible(fixedCsvColumns, dynamicCsvColumns, m_MeasurementSettings.MeasurementZones.Count))
                    {
                        m_csvFile.Dispose();
                        m_csvFile = null;
                    }
                    else
                        m_csvFile.Reset();
                }

                if (m_csvFile == null)
                {
                    m_csvFile = new Brilato.Core.Inspection.CsvFileWriter(DistanceMonitoringCsvWriterSettings.Instance, fixedCsvColumns, dynamicCsvColumns, m_MeasurementSettings.MeasurementZones.Count);
                }
            }

            // Running follows HasZones even when no CSV file is wanted, so with no zones DoMeasure
            // stays idle.
            Running = HasZones;
        }

        public void Stop()
        {
            // The CSV writer stays open, so a later Start can reuse it.
            this.Running = false;
        }

        public void ResetCsvFile(List<string> fixedCsvColumns = null, List<string> dynamicCsvColumns = null)
        {
            if (DoCreateCsvFile)
            {
                // Start also sets Running, so this path can start measuring as well as create the
                // writer. A writer created here is then reset right away below.
                if (this.m_csvFile == null && Brilato.Core.Inspection.CsvFileWriter.IsValidJob)
                {
                    this.Start(fixedCsvColumns, dynamicCsvColumns);
                }

                this.m_csvFile?.Reset();
            }
        }

        private void OnJobLoadFinished(bool doRestartLiveView)
        {
            // The live-view restart flag is ignored; only the CSV file is reset, and only when CSV
            // output is wanted.
            if (DoCreateCsvFile)
                m_csvFile?.Reset();
        }
    }
}

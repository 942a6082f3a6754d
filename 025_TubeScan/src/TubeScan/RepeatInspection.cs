/*
 * Runs the defect inspection for each registered repeat of the web. It turns the outcome into roll
 * counter entries, auto-waste states, queued signals and an inspected event. InspectRepeat first
 * checks the pharma state machine and the repeat settings, then takes one of three paths: a coarse
 * inspection (through the inspection registry or the grid-based RunCoarseInspection), a fine
 * inspection followed by blob extraction, or a skipped repeat in auto-waste fast mode. Both
 * inspection paths fill a shared 8 by 64 result grid and per-line flags, which
 * OutputInspectionResults passes to the roll counter and to the distance-monitoring signals. A
 * defect counter builds up across repeats and is cleared on job load, on some settings changes and
 * when an inspected repeat ends with no defect type, while the waste state lives in one
 * WasteOperationControl that job load and counter or roll map resets clear.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.ExceptionServices;
using AuxiliaryFunctions.IO;
using Native;
using NLog;
using Brilato;
using Brilato.Core;
using Brilato.Core.Inspection;
using Brilato.Core.Services;
using Brilato.Core.Services.QLinkConnect;
using Brilato.Core.TextInspection;
using Brilato.Core.TextureInspection;
using Brilato.Licensing;
using JalbeNix.Lanes;
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling.Interface;
using PerformanceMonitoring;
using TubeAlgorithms;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.Features.Measurement;
using TubeContracts.Inspection.RollCounter;
using TubeContracts.IO;
using TubeContracts.Structs;
using TubeRecorder;
using TubeRecorder.DefectFile;
using TubeSpeedAlgorithms;
using TubeStorage;
using TubeSystem;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;

namespace TubeScan
{
    internal class RepeatInspection
    {
        /// <summary>
        /// One logger for the class, used for skipped inspections and for auto-waste events that
        /// could not be queued.
        /// </summary>
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        #region SERVICES  
        /// <summary>
        /// Looked up in the service registry on every access, not cached, because it is static and
        /// is used by the m_RunWorkflow field initializer.
        /// </summary>
        private static Brilato.Licensing.ILicenseService LicenseService { get { return ServiceExtensions.Services[ServiceType.LicenseService] as Brilato.Licensing.ILicenseService; } }
        /// <summary>
        /// Static lookup so the instance field initializers for the performance measures below can
        /// call it while the object is being built.
        /// </summary>
        private static IPerformanceMonitoringService PerfMonService { get { return ServiceExtensions.Services[ServiceType.PerformanceMonitoringService] as IPerformanceMonitoringService; } }
        #endregion

        #region MEMBER  
        /// <summary>
        /// Holds the inspections run when InspectionRegistryTest is set; the constructor registers
        /// the coarse inspection and then initializes it.
        /// </summary>
        private InspectionRegistry m_InspectionRegistry = new InspectionRegistry();
        /// <summary>
        /// Defect state of the current repeat: which lanes are defective and whether the repeat has
        /// a defect. The inspection paths reset it, the roll counter fills it, and the auto-waste
        /// processing reads it.
        /// </summary>
        private RecurringDefectsInfo m_RecurringDefectsInfo = new RecurringDefectsInfo();

        /// <summary>
        /// Set back to true for every inspected repeat and set to false once a recurring-defect
        /// signal has been queued. While false, OutputMeasurementResult queues no measuring signal
        /// for inspection defects.
        /// </summary>
        private bool m_CanEnqueueDistanceMonitoringSignal = true;

        /// <summary>
        /// RunFineInspection sets this to false when averaged references are used without text or
        /// texture inspection, and to true when averaging is off.
        /// </summary>
        private bool m_CompareMinMaxLiveToRef = true;
        /// <summary>
        /// Passed unchanged to the fine inspection; nothing in this class changes it.
        /// </summary>
        private bool m_CompareMinMaxRefToLive = true;
        private bool m_CombinedAnalyze = true; //Compare RGB channels combined (difference) to match reference AND live data

        /// <summary>
        /// Evaluated once when the instance is created, so a later licence change does not affect
        /// this object.
        /// </summary>
        private bool m_RunWorkflow = LicenseService.IsRunningWorkflow();

        /// <summary>
        /// Keeps the waste state of each lane, of all lanes and of the web across repeats, and
        /// builds the waste mask that removes lanes from blob results.
        /// </summary>
        private WasteOperationControl m_WasteOperationControl = new WasteOperationControl();

        /// <summary>
        /// Timing profiles passed into every fine inspection call; the same instances are reused
        /// for each repeat.
        /// </summary>
        private TimeProfileCreateMinMax m_ProfileMM = new TimeProfileCreateMinMax();
        /// <summary>
        /// Filled by the fine inspection's defect detection step, alongside the min/max profile
        /// above.
        /// </summary>
        private TimeProfileDefectDetect m_ProfileDD = new TimeProfileDefectDetect();
        #endregion

        #region SERVICES  
        /// <summary>
        /// These services and settings are resolved when the object is constructed. The hard casts
        /// throw if a registered service has the wrong type, while the "as" casts give null
        /// instead.
        /// </summary>
        private IRollCounterWriteService m_RollCounter = (IRollCounterWriteService)ServiceExtensions.Services[ServiceType.RollCounterService];
        private IStatisticsService m_StatisticsService = ServiceExtensions.Services[ServiceType.StatisticsService] as IStatisticsService;
        private IPharmaService m_PharmaStateMachine = (IPharmaService)ServiceExtensions.Services[ServiceType.PharmaService];
        private InspectionService m_InspectionService = ServiceExtensions.Services[ServiceType.InspectionService] as InspectionService;
        private IQLinkProductionService m_ProductionStateService = ServiceExtensions.Services[ServiceType.QLinkProductionStateService] as IQLinkProductionService;
        private IOrderService m_OrderManagementService = ServiceExtensions.Services[ServiceType.OrderManagementService] as IOrderService;
        private IStorageService m_StorageService = ServiceExtensions.Services[ServiceType.StorageService] as IStorageService;
        private ISignalQueue m_SignalQueue = ServiceExtensions.Services[ServiceType.SignalQueue] as ISignalQueue;
        private IRollSettings m_RollSettings = ServiceExtensions.Settings[SettingsType.RollRecipe] as IRollSettings;
        private IHardwareSettings m_HardwareSettings = ServiceExtensions.Settings[SettingsType.HardwareSettings] as IHardwareSettings;
        #endregion

        #region PerformanceMeasures
        /// <summary>
        /// Each measure counts and times one processing stage, with a scale of 1000000.0 matching
        /// the microsecond unit, grouped under one overall processing heading.
        /// </summary>
        IMeasure m_FineCoarseProcessing = PerfMonService.GetMeasure(MeasureType.Timer | MeasureType.Count, 
                                                                    "Fine/Coarse Processing", 
                                                                    "µs", 
                                                                    1000000.0, 
                                                                     null, 
                                                                    "Inspection Overall Processing");

        IMeasure m_AutoWasteProcessing = PerfMonService.GetMeasure(MeasureType.Timer | MeasureType.Count, 
                                                                   "AutoWaste Processing", 
                                                                   "µs",                  
                                                                   1000000.0, 
                                                                    null,     
                                                                   "Inspection Overall Processing");

        IMeasure m_BlobInfoExtraction = PerfMonService.GetMeasure(MeasureType.Timer | MeasureType.Count, 
                                                                  "BlobInfo Extraction", 
                                                                  "µs", 
                                                                  1000000.0, 
                                                                   null, 
                                                                  "Inspection Overall Processing");

        IMeasure m_InspectedProcessing = PerfMonService.GetMeasure(MeasureType.Timer | MeasureType.Count, 
                                                                   "Inspected Processing", 
                                                                   "µs",                
                                                                   1000000.0,           
                                                                    null,               
                                                                   "Inspection Overall Processing");

        IMeasure m_InspectionResultProcessing = PerfMonService.GetMeasure(MeasureType.Timer | MeasureType.Count, 
                                                                          "Result Processing", 
                                                                          "µs", 
                                                                          1000000.0, 
                                                                           null, 
                                                                          "Inspection Overall Processing");
        #endregion

        /// <summary>
        /// Starts with an empty delegate, so RunCoarseInspection can raise it without a null check
        /// even when nobody subscribed.
        /// </summary>
        public event ShowLiveAverageHandler ShowLiveAverage = delegate { };
        /// <summary>
        /// A one-shot request: RunCoarseInspection saves the next live average image to the debug
        /// folder and clears the flag.
        /// </summary>
        public bool CatchNextLiveAverageImage { get; set; }
        /// <summary>
        /// Number of defective repeats whose images are still to be saved; each save decrements it
        /// until it reaches zero.
        /// </summary>
        public int EmergencySaveImages { get; set; }
        /// <summary>
        /// The fine inspection object that RunFineInspection calls for each repeat; only this class
        /// can replace it.
        /// </summary>
        public nqFineInspection FineInspection { get; private set; } = new nqFineInspection();

        /// <summary>
        /// Zone data used by both inspection paths. The null-conditional uses allow it to be null
        /// at the end of InspectRepeat, but the inspection paths dereference it directly.
        /// </summary>
        public InspectionZonesInfo ZoneInfo;
        /// <summary>
        /// Chooses the registry path instead of RunCoarseInspection when the coarse inspection is
        /// enabled.
        /// </summary>
        public bool InspectionRegistryTest;
        public CoarseInspection.CoarseInspection m_CoarseInspection;

        private RepeatRegistration         m_RepeatRegistration;
        /// <summary>
        /// Shared result grid with one row per image of the repeat (up to 8) and one column per
        /// lane index (up to 64). It is cleared before each coarse or fine inspection and read by
        /// the roll counter and the coarse classification.
        /// </summary>
        private int[,]                     m_InspectionResults;
        /// <summary>
        /// Waste state array handed to each new InspectionResult. It is reused while the lane count
        /// stays the same, so consecutive results share one instance.
        /// </summary>
        private WasteState[]               m_NoWasteStates;
        /// <summary>
        /// Number of defective repeats counted by CheckAccumulatedDefect since the last reset.
        /// </summary>
        private int                        m_DefectRepeatAccumulated;
        /// <summary>
        /// Repeat index at which the web waste state last started. The fast-mode skip pattern
        /// counts repeats from this index.
        /// </summary>
        private int                        m_WebWasteStartRepeat;
        /// <summary>
        /// One flag per image line of the repeat, set by the roll counter when it records a repeat.
        /// OutputInspectionResults queues one signal for each set flag.
        /// </summary>
        private bool[]                     m_ImageLineDefectDetected;
        private TubeScan.Inspection.FeatureControl      m_FeatureControl;
        private TextInspectionControl      m_TextInspectionControl;
        private TextureInspectionControl   m_TextureInspectionControl;
        private AveragingMinMaxCreator     m_AveragingMinMaxCreator;

        /// <summary>
        /// Stores the collaborators and subscribes to settings, job load, roll map reset and
        /// counter reset events, each of which clears waste or accumulated state. It then registers
        /// the coarse inspection in the registry.
        /// </summary>
        public RepeatInspection(RepeatRegistration reg, TubeScan.Inspection.FeatureControl fc, AveragingMinMaxCreator avg, TextInspectionControl textInspectionControl, TextureInspectionControl textureInspectionControl)
        {
            m_RepeatRegistration     = reg;
            m_FeatureControl         = fc;
            m_AveragingMinMaxCreator = avg;

            // Eight rows for the images of a repeat and 64 columns for lane indices, matching how
            // RunCoarseInspection reads it as [image, lane.Index].
            m_InspectionResults      = new int[8, 64]; //The results of this Inspection is stored in a topdown, left to right manner.
            m_ImageLineDefectDetected = new bool[8];

            m_RollSettings.PropertyChanged     += OnRollSettingsChanged;
            m_HardwareSettings.PropertyChanged += OnHardwareSettingsChanged;

            m_StorageService.JobLoad   += OnJobLoad;

            m_PharmaStateMachine.RollMapReset += OnPharmaRollMapReset;

            m_RollCounter.BeforeReset += OnBeforeCounterReset;

            m_TextInspectionControl = textInspectionControl;
            m_TextureInspectionControl = textureInspectionControl;


            // The coarse inspection gets buffers built from this instance and its own storage
            // service lookup, so it can be run through the registry.
            m_CoarseInspection = new CoarseInspection.CoarseInspection(new CoarseInspectionBuffers(this), ServiceExtensions.Services[ServiceType.StorageService] as IStorageService);
            m_InspectionRegistry.Register(m_CoarseInspection);
            m_InspectionRegistry.Initialize();
        }

        /// <summary>
        /// Clears the waste state before the roll counter resets, so no waste run carries over into
        /// the new count.
        /// </summary>
        private void OnBeforeCounterReset()
        {
            ResetWaste();
        }

        /// <summary>
        /// A pharma roll map reset also restarts waste tracking; the event argument is not used.
        /// </summary>
        private void OnPharmaRollMapReset(int obj)
        {
            ResetWaste();
        }

        /// <summary>
        /// A new job clears both the defect accumulation counter and the waste state, so nothing
        /// carries over from the previous job.
        /// </summary>
        private void OnJobLoad(IStorage obj)
        {
            ResetAccumulatedValues();
            ResetWaste();
        }

        /// <summary>
        /// Resetting the start repeat to 0 makes the fast-mode skip pattern count from the start of
        /// the repeat index sequence again.
        /// </summary>
        private void ResetWaste()
        {
            m_WasteOperationControl.Reset();
            m_WebWasteStartRepeat = 0;
        }

        /// <summary>
        /// A null property name means that all properties changed, so it is handled like a change
        /// to the images per lane or the repeat height, which change the repeat geometry used by
        /// the accumulation.
        /// </summary>
        private void OnRollSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case null:
                case nameof(IRollSettings.ImagesPerLane):
                case nameof(IRollSettings.PhysicalRepeatHeight_mm):
                    ResetAccumulatedValues();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same pattern as the roll settings handler: a null name or a change to line count or
        /// resolution clears the accumulated defect count.
        /// </summary>
        private void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case null:
                case nameof(IHardwareSettings.ProcessingLinesPerRepeat):
                case nameof(IHardwareSettings.StripeCameraResolutionMM):
                    ResetAccumulatedValues();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Inspects one registered repeat and returns its result. The tail at the end runs on every
        /// path: it stores the accumulated defect count, advances the recurring and lane defect
        /// zones and raises the repeat inspected event.
        /// </summary>
        public IInspectionResult InspectRepeat(IRegisteredRepeat registeredRepeat, nqBlobFilter blobFilters)
        {
            IAutoWasteSettings   autoWasteSettings = (IAutoWasteSettings)registeredRepeat.RepeatSettings[SettingsType.AutoWaste];
            IInspectionSettings  inspectionSettings = (IInspectionSettings)registeredRepeat.RepeatSettings[SettingsType.Inspection];
            IRollSettings        rollSettings = (IRollSettings)registeredRepeat.RepeatSettings[SettingsType.RollRecipe];
            IDistanceMonitoringSettings distanceMonitoringSettings = (IDistanceMonitoringSettings)registeredRepeat.RepeatSettings[SettingsType.DistanceMonitoringSettings];
            var inspectionLanes = registeredRepeat.RepeatSettings.Lanes;
            // Allocates a new waste state array only when none exists yet or the lane count
            // changed. For example, going from 4 to 6 lanes gives a new 6-element array, while
            // repeated calls with 6 lanes reuse it.
            var inspectionResult = new InspectionResult(registeredRepeat, m_NoWasteStates = (m_NoWasteStates == null || m_NoWasteStates.Length != inspectionLanes.Length) ? new WasteState[inspectionLanes.Length] : m_NoWasteStates);

            bool doWebInspection = true;

            if (!m_PharmaStateMachine.WaitingForReSync
                && registeredRepeat.IsProcessible
                && registeredRepeat.RepeatSettings.InspectionEnabled
                && m_PharmaStateMachine.CanInspect(registeredRepeat.RepeatIndex)
                && !registeredRepeat.FlashOff)
            {
                // Reached only when no resync is pending, the repeat can be processed, inspection
                // is enabled, the pharma state machine allows this repeat index and the flash was
                // not off.
                inspectionResult.Inspected = true;

                // There is a chance that a defect belongs to another repeat as the end of the first is afterwards was detected in the beginning of the subsequent repeat
                m_CanEnqueueDistanceMonitoringSignal = true;

                // Coarse inspection takes precedence: the fine path is used only when coarse
                // inspection is disabled. The distance-monitoring debug flag disables both paths.
                if (inspectionSettings.UseCoarseInspection && !distanceMonitoringSettings.DebugDisableInspection)
                {
                    if (InspectionRegistryTest)
                    {
                        m_FineCoarseProcessing.StartMeasure();
                        // The registry returns a new result object that replaces the one built
                        // above, so Inspected has to be set again on it.
                        inspectionResult = (InspectionResult)m_InspectionRegistry.Inspect(registeredRepeat);
                        inspectionResult.Inspected = true;

                        var coarseInspectionStep = inspectionResult.InspectionSteps[InspectionDefectType.CoarseInspection];
                        if (coarseInspectionStep.IsDefective)
                        {
                            inspectionResult.AddInspectionDefectType(coarseInspectionStep.DefectType);
                            // Records the lanes and the defect flag of the coarse step so that the
                            // auto-waste and roll counter logic see this repeat as defective.
                            m_RecurringDefectsInfo.DefectiveLanes = IInspectionStepExtensions.GetDefectLanes(coarseInspectionStep);
                            m_RecurringDefectsInfo.RepeatHasDefect = coarseInspectionStep.IsDefective;

                            // Merges the coarse step's defect areas into one rectangle and grows
                            // the bounding box by it; if there are no areas, the box stays
                            // unchanged.
                            TypedInspectionRect? union = IInspectionStepExtensions.Union(coarseInspectionStep.GetTypedDefectAreas());
                            if (union.HasValue)
                            {
                                if (inspectionResult.DefectBoundingBox.HasValue)
                                {
                                    inspectionResult.DefectBoundingBox = Rectangle.Union(inspectionResult.DefectBoundingBox.Value, union.Value.Rect);
                                }
                                else
                                {
                                    inspectionResult.DefectBoundingBox = union.Value.Rect;
                                }
                            }
                        }
                        else
                        {
                            // A defect-free coarse step clears any recurring defect info left by
                            // an earlier repeat.
                            m_RecurringDefectsInfo.Reset();
                        }

                        OutputInspectionResults(inspectionResult, coarseInspectionStep.IsDefective, registeredRepeat.RepeatIndex);
                        m_FineCoarseProcessing.StopMeasure();
                    }
                    else
                    {
                        m_FineCoarseProcessing.StartMeasure();
                        // Registration offsets are divided by the subsampling factors to match the
                        // subsampled buffers. For example, RegX 120 with horizontal subsampling 4
                        // gives 30.
                        if (RunCoarseInspection(inspectionResult, registeredRepeat.RepeatIndex, registeredRepeat.Line, registeredRepeat.RepeatSettings.ReferenceImageInfo.CurrentSelection, (ExclusiveNativeSnapshotBuffer)registeredRepeat.Snapshot, inspectionResult.SubSampledResultMask, registeredRepeat.RegistrationInfo.RegX / inspectionSettings.SubsamplingHorizontal, registeredRepeat.RegistrationInfo.RegY / inspectionSettings.SubsamplingVertical))
                        {
                            inspectionResult.AddInspectionDefectType(InspectionDefectType.CoarseInspection);
                        }
                        m_FineCoarseProcessing.StopMeasure();
                    }
                }
                else if (inspectionSettings.UseFineInspection && !distanceMonitoringSettings.DebugDisableInspection)
                {
                    // AutoWaste Fast Mode
                    if (((autoWasteSettings.AutoWasteMode == AutoWasteMode.Skipping && ((int)m_WasteOperationControl.AllLanesWasteState & (int)(WasteState.InformationSent | WasteState.WasteIn)) == (int)WasteState.InformationSent) ||
                        (autoWasteSettings.AutoWasteMode == AutoWasteMode.WebSkipping && ((int)m_WasteOperationControl.WebWasteState & (int)(WasteState.InformationSent | WasteState.WasteIn)) == (int)WasteState.InformationSent)) &&
                        m_StatisticsService.AverageMachineSpeed_m_per_sec * 60 > autoWasteSettings.MinFastWebModeSpeed_m_per_min &&
                        (registeredRepeat.RepeatIndex - m_WebWasteStartRepeat - 1) % (autoWasteSettings.SkipInspectionCount + 1) < autoWasteSettings.SkipInspectionCount)
                    {
                        // Fast mode: the repeat is skipped when the matching waste state has its
                        // information sent but waste not yet in, the speed in m/min is above the
                        // threshold, and the repeat falls inside the skip window. With start
                        // repeat 10 and a skip count of 2, repeats 11 and 12 are skipped, 13 is
                        // inspected and 14 is skipped again.
                        m_WasteOperationControl.SkippedRepeat();
                        inspectionResult.AddInspectionDefectType(InspectionDefectType.NotInspected);
                        // Passing takeLast makes OutputInspectionResults copy the previous
                        // repeat's roll counter entry instead of adding a new one for this
                        // uninspected repeat.
                        OutputInspectionResults(inspectionResult, true, registeredRepeat.RepeatIndex, null, true);
                        inspectionResult.m_BlobData = DefectStreamInfo.Empty;
                    }
                    else
                    {
                        // AutoWaste Web Mode
                        bool fastAutoWaste = autoWasteSettings.AutoWasteMode == AutoWasteMode.WebManualTrigger
                                            && ((int)m_WasteOperationControl.WebWasteState & (int)(WasteState.InformationSent | WasteState.WasteIn)) == (int)WasteState.InformationSent
                                            && !RealSpeedReached(registeredRepeat, ref rollSettings, ref autoWasteSettings);

                        // fastAutoWaste is true only in web manual trigger mode, with the web
                        // waste information sent but waste not yet in, on a repeat for which
                        // RealSpeedReached returns false.
                        m_FineCoarseProcessing.StartMeasure();
                        // A false return means the fine inspection threw. The repeat is then
                        // recorded as not inspected and the blob, waste and feature steps below
                        // are skipped.
                        if (RunFineInspection(inspectionResult,
                                              inspectionResult.SubSampledResultMask,
                                              blobFilters,
                                              m_ProfileMM,
                                              m_ProfileDD,
                                              fastAutoWaste,
                                              out bool defectDetected))
                        {
                            if (defectDetected)
                            {
                                inspectionResult.AddInspectionDefectType(InspectionDefectType.BrilatoInspection);
                                // In fast auto-waste mode RunFineInspection does not output
                                // results itself, so a defective repeat is output here with
                                // takeLast and marked as a web inspection defect.
                                if (fastAutoWaste)
                                {
                                    inspectionResult.AddInspectionDefectType(InspectionDefectType.WebInspection);
                                    OutputInspectionResults(inspectionResult, true, registeredRepeat.RepeatIndex, null, true);
                                }
                            }
                        }
                        else
                        {
                            DoNotInspect(ref inspectionLanes, ref autoWasteSettings, ref inspectionResult);
                            doWebInspection = false;
                        }
                        m_FineCoarseProcessing.StopMeasure();

                        if (doWebInspection)
                        {
                            // Waste states are updated before blob extraction so that the waste
                            // mask read below reflects this repeat.
                            HandleAutoWaste(registeredRepeat, inspectionResult);

                            if ((inspectionResult.DefectType & InspectionDefectType.BrilatoInspection) != 0)
                            {
                                m_BlobInfoExtraction.StartMeasure();
                                // The waste mask is zero when auto-waste is disabled, so no lanes
                                // are removed from the blob lane masks.
                                inspectionResult.WasteMask = autoWasteSettings.AutoWasteEnabled ? m_WasteOperationControl.WasteMask : 0;
                                var blobInfos = new List<BlobInfo>(blobFilters.GetBlobCount());
                                int blobs = blobFilters.GetBlobCount();
                                // Blob numbers are one-based: with 3 blobs the loop asks the
                                // filter for blobs 1, 2 and 3.
                                for (int blobNr = 1; blobNr <= blobs; blobNr++)
                                {
                                    BlobInfo info = new BlobInfo { BlobNumber = blobNr, LaneMask = 0 };
                                    blobInfos.Add(info);
                                    // The blob filter fills the rectangle, defect pixel count and
                                    // flags through the ref arguments, and its return value says
                                    // whether the blob is valid.
                                    info.Valid = blobFilters.GetBlobInfo(blobNr, ref info.Rect, ref info.DefectPixels, ref info.DefectFlags);
                                    if (inspectionResult.DefectBoundingBox.HasValue)
                                    {
                                        inspectionResult.DefectBoundingBox = Rectangle.Union(inspectionResult.DefectBoundingBox.Value, info.Rect);
                                    }
                                    else
                                    {
                                        inspectionResult.DefectBoundingBox = info.Rect;
                                    }
                                    // Lanes are expected in increasing LeftCam order: the loop
                                    // stops at the first lane that starts at or right of the
                                    // blob's right edge. For lanes [0,100) and [100,200) and a
                                    // blob from 90 to 130, both lanes match and the mask becomes
                                    // bits 0 and 1.
                                    for (int laneIndex = 0; laneIndex < inspectionLanes.Length; laneIndex++)
                                    {
                                        var lane = inspectionLanes[laneIndex];
                                        int blobRight = info.Rect.Right;
                                        if (blobRight <= (lane.LeftCam))
                                        {
                                            break;
                                        }
                                        int blobLeft = info.Rect.Left;
                                        if ((blobLeft < lane.RightCam) && (blobLeft < lane.RightCam) && (blobRight > (lane.LeftCam)))
                                        {
                                            // The mask bit is taken from lane.Index, not from the
                                            // loop position, so lane masks use the lane's own
                                            // numbering.
                                            info.LaneMask |= 1U << lane.Index;
                                        }
                                    }
                                    // Lanes that are already wasted are removed, so a blob that
                                    // lies only in wasted lanes ends with an empty mask and is not
                                    // checked for recurrence.
                                    info.LaneMask &= ~inspectionResult.WasteMask;

                                    // Mark as blob in recurring defect range
                                    if (info.LaneMask != 0)
                                    {
                                        if (ZoneInfo?.RecurringDefects != null)
                                        {
                                            // The recurring defect check uses the blob's centre: a
                                            // rectangle from Left 10 to Right 30 and Top 40 to
                                            // Bottom 60 is tested at (20, 50), together with the
                                            // blob's defect bits.
                                            if (ZoneInfo.RecurringDefects.IsRecurringDefect((info.Rect.Left + info.Rect.Right) / 2, (info.Rect.Top + info.Rect.Bottom) / 2, info.DefectFlags & (int)nqHiWords.nqISDefect))
                                            {
                                                info.DefectFlags |= (int)nqBitDefinesLoWord.nqBDRepeat;
                                            }
                                        }
                                    }
                                }
                                m_BlobInfoExtraction.StopMeasure();

                                FlagedMasks<nqDefectBlobFlags> blobDefectFlags = default;
                                // Writes the blob list into the defect stream together with
                                // registration, snapshot, feature map and waste data. The call may
                                // set blobDefectFlags, which starts as its default value.
                                inspectionResult.m_BlobData = blobFilters.WriteDefectsToMemoryStream(
                                                                        blobInfos, 
                                                                        registeredRepeat.RegistrationInfo.RegX, 
                                                                        registeredRepeat.Snapshot, 
                                                                        registeredRepeat.FeatureMap, 
                                                                        m_InspectionService.BlobResultsBuffer, 
                                                                        m_WasteOperationControl, 
                                                                        inspectionLanes, 
                                                                        autoWasteSettings.AutoWasteEnabled, 
                                                                        registeredRepeat.RepeatIndex, 
                                                                        ref blobDefectFlags);

                                // The flags are copied to the result only when the stream writer
                                // set them.
                                if (blobDefectFlags != null)
                                {
                                    inspectionResult.BlobDefectFlags = blobDefectFlags;
                                }

                                // Converts the result grid filled by the fine inspection into the
                                // stream's defective image list and defective pixels per image.
                                m_InspectionResults.FromInspectionResults(out inspectionResult.m_BlobData.m_DefectiveImages, out inspectionResult.m_BlobData.m_DefectivePixelsPerImage);
                            }
                            else
                            {
                                // A repeat without a blob defect still gets an empty stream, so
                                // readers of m_BlobData find a value.
                                inspectionResult.m_BlobData = DefectStreamInfo.Empty;
                            }
                        }
                    }
                }

                if (doWebInspection)
                {
                    var dimension = m_RepeatRegistration.Registration;
                    // Feature inspection runs after the coarse or fine inspection on the same
                    // result. It takes its horizontal offset from the current registration
                    // dimension, not from the repeat's registration info.
                    m_FeatureControl.Inspect(registeredRepeat.Snapshot, registeredRepeat.RepeatIndex, dimension.RegX, registeredRepeat.RepeatSettings, inspectionResult);

                    // A repeat with no defect of any type, including feature defects, restarts the
                    // accumulation, so only defects on consecutive inspected repeats add up.
                    if (inspectionResult.DefectType == 0)
                        m_DefectRepeatAccumulated = 0;
                }
            }
            else if (!m_PharmaStateMachine.WaitingForReSync)
            {
                // While a resync is pending neither branch runs, so no not-inspected entry goes to
                // the roll counter; otherwise the repeat is recorded as not inspected.
                DoNotInspect(ref inspectionLanes, ref autoWasteSettings, ref inspectionResult);
            }
            m_InspectedProcessing.StartMeasure();
            inspectionResult.DefectsInRow = m_DefectRepeatAccumulated;
            // Recurring and lane defect zones advance once per call, whether or not the repeat was
            // inspected.
            ZoneInfo?.RecurringDefects?.NextRepeat();
            if (m_TextureInspectionControl.IsActive)
            {
                ZoneInfo?.LaneDefects.NextRepeat();
            }
            // Raised for every repeat, including skipped and not-inspected ones, with the final
            // result object.
            m_InspectionService.FireRepeatInspected(registeredRepeat, inspectionResult);
            m_InspectedProcessing.StopMeasure();

            return inspectionResult;
        }

        /// <summary>
        /// Updates the waste state machine for this repeat, reports a finished waste run to
        /// production when the workflow is active, and copies the waste snapshot and the resulting
        /// bounding boxes into the result. With auto-waste disabled it does nothing.
        /// </summary>
        private void HandleAutoWaste(IRegisteredRepeat registeredRepeat, InspectionResult inspectionResult)
        {
            IRepeatSettings setting = registeredRepeat.RepeatSettings;
            IAutoWasteSettings autoWasteSettings = (IAutoWasteSettings)setting[SettingsType.AutoWaste];
            if (autoWasteSettings.AutoWasteEnabled)
            {
                m_AutoWasteProcessing.StartMeasure();
                // Waste processing uses the recurring defect info that the roll counter filled for
                // this repeat, so it must run after OutputInspectionResults.
                var wasteState = inspectionResult.WasteState = m_WasteOperationControl.ProcessStates(m_RecurringDefectsInfo, setting.Lanes);
                if ((wasteState & WasteState.WebWasteState) != 0)
                {
                    // Starting a web waste state records this repeat as the base for the fast-mode
                    // skip window in InspectRepeat.
                    m_WebWasteStartRepeat = registeredRepeat.RepeatIndex;
                }
                if ((wasteState & WasteState.WasteOut) != 0)
                {
                    ConnectNotificationType notificationType = ConnectNotificationType.RollCounterUpdate;
                    // A waste run that ends with all lanes wasted is reported as a roll width end;
                    // any other waste out is a roll counter update.
                    if ((wasteState & WasteState.AllLanesWasteState) != 0)
                    {
                        notificationType = ConnectNotificationType.RollwidthEnded;
                    }
                    if (m_RunWorkflow && m_ProductionStateService.IsInProduction)
                    {
                        var ticket = (RollTicket)registeredRepeat.RepeatSettings.RollTicket;
                        var notification = new ConnectNotification(notificationType, ticket, m_OrderManagementService.Current);
                        var eventQueue = ServiceExtensions.Services[ServiceType.AsyncEventQueue] as IAsyncEventQueueService;
                        // The notification is queued to run asynchronously. If no event queue is
                        // registered or it refuses the item, the event is only logged and not
                        // retried.
                        if (eventQueue == null || !eventQueue.Enqueue(() => { m_ProductionStateService.Notify(notification); }))
                        {
                            log.Info("Couldn't enqueue AutoWaste Event.");
                        }
                    }
                }
                // The per-lane snapshot is indexed by lane.Index in the loop below, so it must
                // cover every lane index in the settings.
                inspectionResult.WasteStates = m_WasteOperationControl.GetWasteStateSnapshot(setting.Lanes);

                foreach (var lane in setting.Lanes)
                {
                    var state = inspectionResult.WasteStates[lane.Index];
                    // Lanes flagged as defective add their full height, rows 0 to RowsInUse, to
                    // the bounding box, unless they were flagged only because their inspection was
                    // skipped.
                    if (state.HasFlag(WasteState.DefectDetected) && !state.HasFlag(WasteState.SkippedInspection))
                    {
                        var rect = lane.GetRect(0, registeredRepeat.Snapshot.RowsInUse);
                        if (inspectionResult.DefectBoundingBox.HasValue)
                        {
                            inspectionResult.DefectBoundingBox = Rectangle.Union(inspectionResult.DefectBoundingBox.Value, rect);
                        }
                        else
                        {
                            inspectionResult.DefectBoundingBox = rect;
                        }
                    }
                }
                inspectionResult.WebWasteState = m_WasteOperationControl.WebWasteState;
                inspectionResult.AllLanesWasteState = m_WasteOperationControl.AllLanesWasteState;
                m_AutoWasteProcessing.StopMeasure();
            }
        }
        /// <summary>
        /// Records measurement results in the roll counter and updates the displayed measurement
        /// defect count. When distance monitoring is on and allowed, it queues a measuring signal
        /// once the accumulated defect count reaches its threshold.
        /// </summary>
        public void OutputMeasurementResult(IRepeatSettings repeatSettings, IMeasurementResult[] results, bool isInspectionDefect, int repeatID)
        {
            // A null result set or a negative repeat id skips the roll counter update, but the
            // defect count display is still refreshed.
            if ((results != null) && (repeatID > -1))
            {
                m_RollCounter.AddMeasurementResults(results, repeatID);
            }
            m_FeatureControl.DistanceMonitoring.ResultsWindow.MeasurementDefectCount = m_RollCounter.MeasurementDefectCount;

            var rollSetting = (IRollSettings)repeatSettings[SettingsType.RollRecipe];
            var ioSetting = (IIOControlSettings)repeatSettings[SettingsType.IOControlSettings];

            // Inspection defects are not signalled here once OutputInspectionResults has already
            // queued recurring-defect signals for the current repeat.
            if ((isInspectionDefect && !m_CanEnqueueDistanceMonitoringSignal) || !ioSetting.DistanceMonitoring)
            {
                return;
            }
            // Passing true counts this call as one more defective repeat in the accumulation, even
            // if it is not an inspection defect.
            if (CheckAccumulatedDefect(repeatSettings, true))
            {
                // The second argument is the one-based image number, so the signal points at the
                // last image of the repeat; EventMask with every bit set addresses all event
                // types.
                ISignal signal = m_SignalQueue.CreateSignal(repeatID, rollSetting.ImagesPerLane, TubeContracts.Enums.SignalTypes.MeasuringSignal);
                signal.EventMask = uint.MaxValue;
                m_SignalQueue.Add(signal);
            }
        }

        /// <summary>
        /// Runs the grid-based coarse inspection: it averages the live image per channel on the
        /// configured grid, compares it against the reference min/max buffers, fills the result
        /// grid and outputs the result. It returns whether any grid cell was defective.
        /// </summary>
        private bool RunCoarseInspection(InspectionResult inspectionResult, int repeatCounterTotal, long aPosIndex, IExclusiveNativeBuffer refImage, ExclusiveNativeSnapshotBuffer aBuffer, ExclusiveNativeBuffer resultMask, int aRegX, int aRegY)
        {
            var defectSizes = inspectionResult.DefectSizes;

            // The grid and line flags are shared with the fine inspection and the roll counter, so
            // they are cleared before each coarse run; otherwise cells from the previous repeat
            // would count again.
            Array.Clear(m_InspectionResults, 0, m_InspectionResults.Length);
            Array.Clear(m_ImageLineDefectDetected, 0, m_ImageLineDefectDetected.Length);
            m_RecurringDefectsInfo.Reset();

            var repeatSettings = inspectionResult.RegisteredRepeat.RepeatSettings;
            var inspectionSettings = (IDefectInspectionSetting)repeatSettings[SettingsType.DefectInspection];
            var defectViewSettings = (IDefectViewSettings)repeatSettings[SettingsType.DefectViewSettings];

            // Computes the per-channel live averages at the registration offset into the shared
            // minimum live buffer, which the next step smooths into the average live buffer.
            MinMaxCalculation.CalculateLiveAverageChannels(aRegX, aRegY, aBuffer, tsMemory.Instance.mMinLiveGrRGB, inspectionSettings.GridX, inspectionSettings.GridY);

            //Average Minimum Live
            nqMorph.AverageRawChannel(tsMemory.Instance.mMinLiveGrRGB, tsMemory.Instance.mAvgLiveGrRGB);

            if (CatchNextLiveAverageImage)
            {
                CatchNextLiveAverageImage = false;
                // The file name records the repeat index, the offsets, the size of the average
                // buffer and the UTC time of day, and keeps a {0} placeholder for the save
                // routine.
                string name = "live_{0}_" + inspectionResult.RegisteredRepeat.RepeatIndex +
                    "_SX" + (aRegX) + "_SY" + (aRegY) + "_NX" + (tsMemory.Instance.mAvgLiveGrRGB.ColumnsInUse) + "_NY" + (tsMemory.Instance.mAvgLiveGrRGB.RowsInUse) + "_" + DateTime.UtcNow.ToString("HHmmss") + ".bmp";
                nqUtilities.SaveMultichannelColorBuffers(tsMemory.Instance.mAvgLiveGrRGB, Directories.PathDebug, name);
            }

            // The live average view gets the red channel only, and only when the view shows a
            // single repeat.
            if (defectViewSettings.ShowLiveAverageImage && defectViewSettings.NumberOfRepeatsToShowInLiveView == 1)
            {
                ShowLiveAverage(tsMemory.Instance.mAvgLiveGrRGB.R, tsMemory.Instance.mAvgLiveGrRGB.R.ColumnsInUse, tsMemory.Instance.mAvgLiveGrRGB.R.RowsInUse);
            }

            ExclusiveNativeBufferGrRGBTuple minGR;
            ExclusiveNativeBufferGrRGBTuple maxGR;

            minGR = tsMemory.Instance.MinRefGrRGB;
            maxGR = tsMemory.Instance.MaxRefGrRGB;

            // The detection fills m_InspectionResults and the result mask and returns a count; any
            // count above zero marks the repeat as defective.
            bool defectDetected = DefectDetection.CalculateDefectImageChannels(m_InspectionResults, resultMask, tsMemory.Instance.mAvgLiveGrRGB, ZoneInfo, minGR, maxGR, inspectionSettings.SearchRadius, inspectionSettings.DefectsInRadius, /*tile 0, 0*/ 1, inspectionSettings.GridX, inspectionSettings.GridY) > 0;

            if (defectDetected)
            {
                int repeatLength = ((IRollSettings)repeatSettings[SettingsType.RollRecipe]).ImagesPerLane;
                // Rows per image of the reference: 800 rows with 8 images per lane gives 100, so
                // image 3 covers rows 300 to 400 of the lane.
                double lineDistance = (refImage.RowsInUse) / (double)repeatLength;

                var inspectionLanes = repeatSettings.Lanes;
                for (int laneIndex = 0; laneIndex < inspectionLanes.Length; laneIndex++)
                {
                    int lane = inspectionLanes[laneIndex].Index;
                    for (int i = 0; i < repeatLength; i++)
                    {
                        // The grid is read as [image, lane.Index], so a lane index above 63 or
                        // more than 8 images would fall outside the grid.
                        if (m_InspectionResults[i, lane] != 0)
                        {
                            int startRow = (int)Math.Round(lineDistance * i);
                            int endRow = (int)Math.Round(lineDistance * (i + 1));
                            var rect = inspectionLanes[laneIndex].GetRect(startRow, endRow);
                            if (inspectionResult.DefectBoundingBox.HasValue)
                            {
                                inspectionResult.DefectBoundingBox = Rectangle.Union(rect, inspectionResult.DefectBoundingBox.Value);
                            }
                            else
                            {
                                inspectionResult.DefectBoundingBox = rect;
                            }
                        }
                    }
                }
            }

            // Saves the inspection buffers for this defective repeat while the emergency counter
            // is positive and backs the saved path up under the default job name.
            if (defectDetected && EmergencySaveImages > 0)
            {
                IInspectionSettings generalInspectionSettings = (IInspectionSettings)repeatSettings[SettingsType.Inspection];
                --EmergencySaveImages;
                string path = nqUtilities.EmergencySaveImages(repeatCounterTotal, aPosIndex, false, aRegX, aRegY, inspectionSettings.GridX * inspectionSettings.GridY, refImage, resultMask, aBuffer,
                                                              tsMemory.Instance.mAvgLiveGrRGB,
                                                              minGR,
                                                              maxGR,
                                                              ZoneInfo.InspectionZones, null,
                                                              generalInspectionSettings.UseCoarseInspection, generalInspectionSettings.UseFineInspection);
                m_StorageService.Backup(path, "DEFAULT_JOB");
            }

            // Coarse results go out without a blob filter, so the lane sizes are classified from
            // the result grid.
            OutputInspectionResults(inspectionResult, defectDetected, repeatCounterTotal);

            return defectDetected;
        }

        /// <summary>
        /// The attribute lets the catch below handle corrupted-state exceptions, such as access
        /// violations from native code, on the .NET Framework. Returns false only when an exception
        /// was caught; defectDetected reports whether the inspection found a defect.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private bool RunFineInspection(InspectionResult inspectionResult, IExclusiveNativeBuffer resultMask, nqBlobFilter aBlobFilters, TimeProfileCreateMinMax aTimeProfileMinMax, TimeProfileDefectDetect aTimeProfileDefectDetect, bool fastAutoWaste, out bool defectDetected)
        {
            var byteResultMask = (ExclusiveNativeBuffer)resultMask;
            defectDetected = false;
            var registeredRepeat = inspectionResult.RegisteredRepeat;
            var repeatSettings = registeredRepeat.RepeatSettings;
            IInspectionSettings inspectionSettings = (IInspectionSettings)repeatSettings[SettingsType.Inspection];
            var averagingSettings = (IAveragingSettings)repeatSettings[SettingsType.AveragingSettings];
            // The repeat index is used for logging, the emergency image save and the result
            // output.
            int number = registeredRepeat.RepeatIndex;
            try
            {
                long aPosIndex = registeredRepeat.Line;
                var subSampledSnapshot = (ExclusiveNativeSnapshotBuffer)registeredRepeat.Snapshot;
                int aRegX = registeredRepeat.RegistrationInfo.RegX / inspectionSettings.SubsamplingHorizontal;
                int aRegY = registeredRepeat.RegistrationInfo.RegY / inspectionSettings.SubsamplingVertical;

                // Same reset as in the coarse path, because the fine inspection writes into the
                // same shared grid and flags.
                Array.Clear(m_InspectionResults, 0, m_InspectionResults.Length);
                Array.Clear(m_ImageLineDefectDetected, 0, m_ImageLineDefectDetected.Length);
                m_RecurringDefectsInfo.Reset();

                // The local names differ from the tsMemory fields they take: the downsampled byte
                // map comes from the primary inspection zones, and the overlay comes from the
                // downsampled byte feature map.
                ExclusiveNativeBuffer featureMapByteDownsampled = tsMemory.Instance.PrimaryInspectionZonesByte;
                ExclusiveNativeBuffer featureMapOverlay = tsMemory.Instance.FeatureMapByteDownsampled;
                ExclusiveNativeBuffer featureMapForBlobs = tsMemory.Instance.FeatureMapDWord;

                ExclusiveNativeBufferGrRGBTuple minGr = tsMemory.Instance.MinRefGrRGB;
                ExclusiveNativeBufferGrRGBTuple maxGr = tsMemory.Instance.MaxRefGrRGB;
                ExclusiveNativeBufferGrRGBTuple avgGr = tsMemory.Instance.AvgRefGrRGB;

                // With averaging active, the reference min/max and feature maps come from the
                // averaging creator. The average reference is swapped, and the live-to-reference
                // comparison turned off, only when neither text nor texture inspection is active;
                // otherwise the comparison flag keeps its previous value.
                if (averagingSettings.Active)
                {
                    minGr = m_AveragingMinMaxCreator.MinGrRGB;
                    maxGr = m_AveragingMinMaxCreator.MaxGrRGB;
                    featureMapForBlobs = m_AveragingMinMaxCreator.FeatureMapDWord;
                    featureMapOverlay = m_AveragingMinMaxCreator.FeatureMapByte;

                    if (!m_TextInspectionControl.IsActive && !m_TextureInspectionControl.IsActive)
                    {
                        avgGr = m_AveragingMinMaxCreator.AvgGrRGB;
                        m_CompareMinMaxLiveToRef = false;
                    }
                }
                else
                {
                    m_CompareMinMaxLiveToRef = true;
                }
                // The blob filter limits are set from this repeat's settings before each
                // inspection, because the settings can differ between repeats.
                FillBlobFilter(repeatSettings, aBlobFilters);
                defectDetected = FineInspection.Signed_FineInspection(repeatSettings, 
                                                                      ZoneInfo.Lanes, 
                                                                      ZoneInfo.Images, 
                                                                      ZoneInfo, 
                                                                      featureMapByteDownsampled, 
                                                                      featureMapOverlay, 
                                                                      featureMapForBlobs, 
                                                                      minGr, 
                                                                      maxGr, 
                                                                      avgGr, 
                                                                      subSampledSnapshot, 
                                                                      byteResultMask, 
                                                                      aRegX, 
                                                                      aBlobFilters, 
                                                                      m_CombinedAnalyze, 
                                                                      m_CompareMinMaxLiveToRef, 
                                                                      m_CompareMinMaxRefToLive, 
                                                                      m_InspectionResults, 
                                                                      aTimeProfileMinMax, 
                                                                      aTimeProfileDefectDetect, 
                                                                      fastAutoWaste);

                if (defectDetected && EmergencySaveImages > 0)
                {
                    --EmergencySaveImages;
                    var path = nqUtilities.EmergencySaveImages(number, aPosIndex, true, aRegX, aRegY, 1, registeredRepeat.RepeatSettings.ReferenceImageInfo.CurrentSelection, byteResultMask, subSampledSnapshot,
                                                               tsMemory.Instance.mAvgLiveGrRGB,
                                                               minGr,
                                                               maxGr,
                                                               ZoneInfo.InspectionZones,
                                                               featureMapOverlay,
                                                               inspectionSettings.UseCoarseInspection, inspectionSettings.UseFineInspection);

                    m_StorageService.Backup(path, "DEFAULT_JOB");
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Exception during inspection, skipped inspection for {0} repeat.", number);
                return false;
            }

            // In fast auto-waste mode the caller outputs the result itself, and only when a defect
            // was found.
            if (!fastAutoWaste)
            {
                OutputInspectionResults(inspectionResult, defectDetected, number, aBlobFilters);
            }
            return true;
        }

        /// <summary>
        /// Configures the blob filter for one repeat: thread count, minimum exclusion sizes and,
        /// for each inspection mode, the minimum area and streak sizes scaled to the subsampled
        /// image.
        /// </summary>
        private void FillBlobFilter(IRepeatSettings settings, nqBlobFilter blobFilter)
        {
            IInspectionSettings inspectionSettings = (IInspectionSettings)settings[SettingsType.Inspection];
            IClearLabelInspectionSettings clearLabelInspectionSettings = (IClearLabelInspectionSettings)settings[SettingsType.ClearLabelInspection];

            blobFilter.NumberOfParallelThreads = inspectionSettings.NumberOfBlobFilterThreads;
            // At full resolution blobs need at least 2 pixels in that direction to be excluded;
            // with any subsampling, 1 pixel is enough.
            blobFilter.MinBlobExclusionWidth = inspectionSettings.SubsamplingHorizontal == 1 ? 2 : 1;
            blobFilter.MinBlobExclusionHeight = inspectionSettings.SubsamplingVertical == 1 ? 2 : 1;
            blobFilter.AreaSubFilterEnabled = true;
            // The loop index is compared with the enum's int values, so each index from 0 to the
            // number of modes minus 1 takes the recipe of the mode with that value, or the coarse
            // blob recipe if no case matches.
            int numberOfRecipes = Enum.GetValues(typeof(HRDefectInspectionMode)).GetLength(0);
            for (int i = 0; i < numberOfRecipes; i++)
            {
                IHRDefectInspectionRecipe recipe;
                switch (i)
                {
                    case (int)HRDefectInspectionMode.SplashLink:
                    case (int)HRDefectInspectionMode.SplashDilate:
                        // Splash modes use the clear label blob recipe when clear label inspection
                        // is enabled, and the normal blob recipe otherwise.
                        recipe = clearLabelInspectionSettings.IsEnabled
                               ? (IHRDefectInspectionRecipe)settings[SettingsType.ClearLabelInspectionBlob]
                               : (IHRDefectInspectionRecipe)settings[SettingsType.Blob];
                        break;
                    case (int)HRDefectInspectionMode.CoarseTextureStreak:
                    case (int)HRDefectInspectionMode.FineTextureStreak:
                        recipe = (IHRDefectInspectionRecipe)settings[SettingsType.StreakBlob];
                        break;
                    default:
                        recipe = (IHRDefectInspectionRecipe)settings[SettingsType.CoarseBlob];
                        break;
                }
                // Sizes are divided by the subsampling factor and rounded half up: a width of 10
                // with subsampling 4 gives 2.5 + 0.5 = 3.
                blobFilter.set_MinAreaWidth(i, (int)((float)(recipe.MinWidth) / inspectionSettings.SubsamplingHorizontal + 0.5f));
                blobFilter.set_MinAreaHeight(i, (int)((float)recipe.MinHeight / inspectionSettings.SubsamplingVertical + 0.5f));
                blobFilter.set_MinAreaDensityInPercent(i, recipe.MinDensityInPercent);
                // int.MaxValue is passed through unchanged instead of being scaled, so its special
                // value is kept.
                blobFilter.set_MinBlobStreakWidth(i, recipe.SplashLengthX == int.MaxValue ? int.MaxValue : (int)((float)recipe.SplashLengthX / inspectionSettings.SubsamplingHorizontal + 0.5f));
                blobFilter.set_MinBlobStreakHeight(i, (int)((float)recipe.SplashLength / inspectionSettings.SubsamplingVertical + 0.5f));
            }
        }

        /// <summary>
        /// Classifies lane defect sizes, decides whether the defect counts for distance monitoring,
        /// records the repeat in the roll counter and queues texture or recurring-defect signals.
        /// takeLast copies the previous repeat's roll counter entry instead of adding a new one.
        /// </summary>
        private void OutputInspectionResults(IInspectionResult result, bool aDefectDetected, int repeatID, nqBlobFilter blobFilters = null, bool takeLast = false)
        {
            var laneSizes = (LaneDefectSizeClassification)result.DefectSizes;

            m_InspectionResultProcessing.StartMeasure();

            var repeatSettings = result.RegisteredRepeat.RepeatSettings;
            var ioSetting = (IIOControlSettings)repeatSettings[SettingsType.IOControlSettings];
            var rollSetting = (IRollSettings)repeatSettings[SettingsType.RollRecipe];

            // This call also advances the accumulated defect count whenever aDefectDetected is
            // true, so each call counts once.
            bool mDefectDetected = CheckAccumulatedDefect(repeatSettings, aDefectDetected);
            var defectSizeLimit = ioSetting.InspectionDefectSize;

            var lanes = repeatSettings.Lanes;
            int repeatLength = rollSetting.ImagesPerLane;

            // calculate classed defect sizes if there is a defect
            // ONLY fine inspection can calclate blobFilters or DimensionController
            if (aDefectDetected)
            {
                // The sizes come from the blob filter (fine path), from a copy of the last repeat
                // (takeLast), or from the result grid (coarse path).
                if (blobFilters != null)
                {
                    laneSizes.Classificate(blobFilters, lanes);
                }
                else if (takeLast)
                {
                    m_RecurringDefectsInfo.RepeatHasDefect = m_RollCounter.DuplicateLastRepeat(ref m_RecurringDefectsInfo.DefectiveLanes, m_ImageLineDefectDetected, laneSizes);
                }
                else
                {
                    laneSizes.ClassificateCoarse(m_InspectionResults, repeatSettings.Lanes, rollSetting.ImagesPerLane);
                }

                bool currentDefectDetected = false;

                // The first lane whose size is not NoneOrNotSet decides. A size at or above the
                // limit keeps the flag true and stops further checks; a smaller size sets the flag
                // false, which also stops checks because the condition needs it true.
                for (int i = 0; i < lanes.Length; i++)
                {
                    LaneDefectSize defectSize = laneSizes.Lanes[i];
                    if (mDefectDetected && defectSize != LaneDefectSize.NoneOrNotSet && !currentDefectDetected)
                    {
                        // should the Distance monitoring count the defect, if it's larger
                        if (defectSize >= defectSizeLimit)
                        {
                            mDefectDetected = true;
                            currentDefectDetected = true;
                        }
                        // abort counting
                        else if (defectSize < defectSizeLimit)
                        {
                            mDefectDetected = false;
                        }
                    }
                }
            }

            // With takeLast the entry was already made by DuplicateLastRepeat above, so no new
            // repeat is added.
            if (!takeLast)
            {
                m_RecurringDefectsInfo.RepeatHasDefect = m_RollCounter.AddInspectedRepeat(m_InspectionResults, lanes, ref m_RecurringDefectsInfo.DefectiveLanes, m_ImageLineDefectDetected, laneSizes.Lanes);
            }

            if (m_TextureInspectionControl.IsActive)
            {
                // In this mode each defective lane gets its own signal, dated back to the first
                // repeat of its defect area: repeat 50 with a 3-repeat area gives repeat 48.
                if (((IInspectionSettings)(repeatSettings[SettingsType.Inspection])).AssertLaneDefectAreaSignalForStartingRepeat)
                {
                    for (int laneCounter = 0; laneCounter < ZoneInfo.LaneDefects.m_maxNumberLanes; laneCounter++)
                    {
                        // The mask is new for each lane, so each signal carries a single lane bit.
                        UInt32 laneMask = 0;
                        if (ZoneInfo.LaneDefects.m_lanes[laneCounter].IsLaneDefect())
                        {
                            laneMask |= (1U << laneCounter);

                            ISignal signal = m_SignalQueue.CreateSignal(repeatID - ZoneInfo.LaneDefects.m_lanes[laneCounter].defectAreaNumberOfRepeats + 1, 1, TubeContracts.Enums.SignalTypes.TextureDefect);
                            signal.LaneMask = (LaneType)laneMask;

                            m_SignalQueue.Add(signal);
                            // Texture results overwrite the classified sizes: defective lanes
                            // become Major and all others None.
                            laneSizes.Lanes[laneCounter] = LaneDefectSize.Major;
                        }
                        else
                        {
                            laneSizes.Lanes[laneCounter] = LaneDefectSize.None;
                        }
                    }
                }
                else
                {
                    // Takes the lane defect mask collected so far and resets it, then queues one
                    // texture signal for all flagged lanes of this repeat.
                    UInt32 laneMask = ZoneInfo.LaneDefects.GetLaneDefectMaskAndReset(false);
                    if (laneMask > 0)
                    {
                        ISignal signal = m_SignalQueue.CreateSignal(repeatID, 1, TubeContracts.Enums.SignalTypes.TextureDefect);
                        signal.LaneMask = (LaneType)laneMask;

                        m_SignalQueue.Add(signal);

                        for (int laneCounter = 0; laneCounter < ZoneInfo.LaneDefects.m_maxNumberLanes; laneCounter++)
                        {
                            // A mask of 0b101 marks lanes 0 and 2 as Major and the other lanes as
                            // None.
                            laneSizes.Lanes[laneCounter] = (((laneMask & (1 << laneCounter)) != 0) ? LaneDefectSize.Major : LaneDefectSize.None);
                        }
                    }
                }
            }
            else if (m_RecurringDefectsInfo.RepeatHasDefect && mDefectDetected && defectSizeLimit != LaneDefectSize.NoneOrNotSet)
            {
                // Blocks measuring signals for inspection defects until the next inspected repeat
                // sets the flag back to true.
                m_CanEnqueueDistanceMonitoringSignal = false;
                for (int i = 0; i < repeatLength; i++)
                {
                    if (m_ImageLineDefectDetected[i])
                    {
                        // Image numbers in signals are one-based. m_ImageLineDefectDetected has 8
                        // entries, matching the result grid rows, so repeatLength must not exceed 8 here.
                        ISignal signal = m_SignalQueue.CreateSignal(repeatID, i + 1, TubeContracts.Enums.SignalTypes.TextureDefect);
                        signal.LaneMask = m_RecurringDefectsInfo.DefectiveLanes;
                        m_SignalQueue.Add(signal);
                    }
                }

            }

            // Only the classification and signalling work above is timed, not the auto-waste or
            // blob steps.
            m_InspectionResultProcessing.StopMeasure();
        }

        /// <summary>
        /// Returns whether the defect count has reached the configured accumulation. With an
        /// accumulation of 3, the third defective call returns true, and later calls keep returning
        /// true until the counter is reset. An accumulation of 0 or less returns true on every
        /// call, even without a defect.
        /// </summary>
        private bool CheckAccumulatedDefect(IRepeatSettings repeatSettings, bool isDefectDetected)
        {
            bool isNewDefect;
            int accumulationCount = ((IPlacementSettings)repeatSettings[SettingsType.PlacementSettings]).DefectRepeatAccumulation;
            if (accumulationCount > 0)
            {
                if (isDefectDetected)
                {
                    m_DefectRepeatAccumulated++;
                }
                if (m_DefectRepeatAccumulated >= accumulationCount)
                {
                    isNewDefect = true;
                }
                else
                {
                    isNewDefect = false;
                }
            }
            else
            {
                isNewDefect = true;
            }
            return isNewDefect;
        }

        /// <summary>
        /// Called on job load and on changes to the repeat geometry or camera line settings.
        /// </summary>
        public void ResetAccumulatedValues()
        {
            m_DefectRepeatAccumulated = 0;
        }

        /// <summary>
        /// Records the repeat as not inspected in the roll counter, lets auto-waste process the gap
        /// when it is enabled, and clears the recurring defect info so no earlier defect carries
        /// over.
        /// </summary>
        private void DoNotInspect(ref ILane[] inspectionLanes, ref IAutoWasteSettings autoWasteSettings, ref InspectionResult inspectionResult)
        {
            // Not inspected info to dimension recorder
            m_RollCounter.AddNotInspectedRepeat(inspectionLanes);
            if (autoWasteSettings.AutoWasteEnabled)
            {
                // The not-inspected waste step reads the recurring defect info before the reset
                // below clears it.
                inspectionResult.WasteState = m_WasteOperationControl.ProcessNotInspected(m_RecurringDefectsInfo);
            }
            m_RecurringDefectsInfo.Reset();
        }

        /// <summary>
        /// Returns true when fast auto-waste should not apply to this repeat. It computes the ratio
        /// of repeat height to average machine speed and divides 40 by it to get a period in
        /// repeats.
        /// </summary>
        private bool RealSpeedReached(IRegisteredRepeat registeredRepeat, ref IRollSettings rollSettings, ref IAutoWasteSettings autoWasteSettings)
        {
            double repeatTime_s = rollSettings.PhysicalRepeatHeight_mm / m_StatisticsService.AverageMachineSpeed_m_per_sec;
            // For a height of 100 and a speed of 5 the ratio is 20, so the period is 2. At zero
            // speed the ratio becomes infinite (for a positive height) and the period becomes 0.
            int repeatFrequencyMax = (int)(40 / repeatTime_s);
            // A period of 0 or 1 returns true for every repeat; otherwise only repeat indices
            // divisible by the period return true, for example every second repeat for a period of
            // 2.
            return repeatFrequencyMax <= 1 || registeredRepeat.RepeatIndex % repeatFrequencyMax == 0;
        }
    }
}

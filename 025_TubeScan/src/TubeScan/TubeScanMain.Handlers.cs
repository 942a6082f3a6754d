using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using AuxiliaryFunctions.WinAPI;
using Brilato.Core;
using Brilato.Licensing;
using JalbeNix.RollMap;
using JalbeNix.ServiceRegistry;
using NLog;
using PerformanceMonitoring;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.ReferenceImage;
using TubeScan.Inspection;
using TubeWpfControls.Utilities;

namespace TubeScan
{
    /// <summary>
    /// The members of the main window that its other parts use and declare nowhere: fields,
    /// form-level handlers, window helpers and the wiring of the listeners (on Load).
    /// </summary>
    public partial class TubeScanMain
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>The one main window; set first thing in the constructor.</summary>
        public static TubeScanMain Instance { get; private set; }

        private static readonly ILicenseService s_licenseService =
            ServiceExtensions.Services[ServiceType.LicenseService] as ILicenseService;

        // The bare names Settings/Services would bind to the namespaces TubeScan.Settings and
        // TubeScan.Services inside this class.
        private static SettingsCollection Settings => ServiceExtensions.Settings;
        private static ServiceCollection Services => ServiceExtensions.Services;

        /// <summary>The message 004 (TubeScanShutDown) broadcasts when the power line is down.</summary>
        private static int WM_MY_TUBESCANCLOSE => s_wmTubeScanClose.Value;
        private static readonly Lazy<int> s_wmTubeScanClose = new Lazy<int>(() => WinAPI.RegisterWindowMessage("WM_MY_TUBESCANCLOSE"));
        private const int WM_QUERYENDSESSION = 0x0011;

        private const string DYNAMIC_ROLLMAP_READER = "TubeScanInspection";

        /// <summary>The stripe cameras come through the Vision driver plug-ins (029), not uEye.</summary>
        private const bool VISION = true;

        private const int RepeatZoneTop = 290;
        private const int RepeatZoneBottom = 590;

        private FeatureControl m_featureControl;
        private AveragingMinMaxCreator mAveragingMinMaxCreator;
        internal RepeatRegistration m_RepeatRegistration;
        internal RepeatInspection m_RepeatInspection;
        private RepeatReferenceHandling m_RepeatReferenceHandling;
        private uEyeScanThreadClass mEyeThreadClassObject;

        /// <summary>The camera thread the start made and started; the window stops it when it closes.</summary>
        internal uEyeScanThreadClass CameraThread { set => mEyeThreadClassObject = value; }

        private PerformanceCounter performanceCounterCpuUsage;
        private int m_QueueCounterRight;
        private int machineStopRepeat;
        private int emergencyErrorCount;
        private bool m_suppressRefreshReference;
        private bool m_suppressDataOverrunHandling;
        private bool m_OrderDirectoryFull;
        private bool m_RepeatCounterForDefectAlreadyTrigged;
        private bool m_RepeatCounterForFinalStopAlreadyTrigged;
        private bool repeatOverflowReached;
        private bool shouldOnlyClose;

        /// <summary>Read by the start after the window closed: shut the machine down.</summary>
        public bool ShouldShutdownSystem { get; private set; }

        /// <summary>The close came from the shutdown tool because the power line is down.</summary>
        public bool PowerLineDown { get; private set; }

        private ExternalApplication m_TableRewinderController;
        private Form m_TableRewinderKeyboard;
        private Point m_TableRewinderKeyboardLocation;
        private IQLinkRewinder m_QLinkRewinder = ServiceExtensions.Services[ServiceType.QLinkRewinder] as IQLinkRewinder;

        private LaneConfigurationViewModel m_LaneConfigurationViewModel;
        private Form settingsWindow;
        private VisualSettingsWindow visualSettingsWindow;
        private System.Windows.Window traversingCameraWindowWPF;
        private TraversingCameraControlWindow traversingCameraControlWindow;
        private nqTotalCountWindow totalCountWindow;
        private nqRepeatOverflowWindow repeatOverflowWindow;
        private Form createReportWindow;
        private DispatcherWindowThread<nqWPFRollMapWindow> dynamicRollMapWindow;
        private nqDynamicRollMapProcessingClass dynamicRollMapProcessingClassObject;
        private nqSnapshotRecordingClass snapshotRecordingClassObject;

        private static IPerformanceMonitoringService PerfMonService =>
            (IPerformanceMonitoringService)ServiceExtensions.Services[ServiceType.PerformanceMonitoringService];

        private static TubeScan.Services.ApplicationService ApplicationService => (TubeScan.Services.ApplicationService)ServiceExtensions.Services[ServiceType.Application];

        private static JalbeNix.Vision.Services.CameraService CameraService =>
            (JalbeNix.Vision.Services.CameraService)ServiceExtensions.Services[ServiceType.CameraService];

        /// <summary>Inspection can be switched on once a reference is there and a licence allows it.</summary>
        private bool CurrentInspectionEnabledStatus =>
            m_ReferenceImageService.ReferenceImagePresent &&
            (s_licenseService.IsLicenseFeatureEnabled(Licenses.Automatic) || s_licenseService.IsLicenseFeatureEnabled(Licenses.Manual));

        private bool IsDynamicRollMap => tsProductionData.Instance.RunDynamicRollMap;

        /// <summary>A lane divider is still being dragged while the mouse button is down.</summary>
        private static bool IsLaneMoving => (Control.MouseButtons & MouseButtons.Left) != 0;

        #region form events

        private void TubeScanMain_Load(object sender, EventArgs e)
        {
            m_UISettings.PropertyChanged += OnUISettingsChanged;
            m_RollSettings.PropertyChanged += OnRollSettingsChanged;
            m_HardwareSettings.PropertyChanged += OnHardwareSettingsChanged;
            m_RegistrationSettings.PropertyChanged += OnRegistrationChanged;
            m_ImageAcquisitionSettings.PropertyChanged += OnImageAcquisitionSettingsChanged;
            m_ScanModeInspectionSettings.PropertyChanged += OnScanModeInspectionSettingsChanged;
            m_DefectQueueSettings.PropertyChanged += OnDefectQueueSettingsPropertyChanged;
            m_RollMapSettings.PropertyChanged += OnRollMapSettingsPropertyChanged;
            m_DefectViewEnhancementSettings.PropertyChanged += OnDefectViewEnhancementSettingsChanged;
            m_ClearLabelInspectionSettings.PropertyChanged += OnClearLabelInspectionSettingsPropertyChanged;
            m_WebViewingSetting.PropertyChanged += OnWebViewingSettingsChanged;
            m_ZoneSettings.PropertyChanged += OnZoneSettingsChanged;
            m_InspectionSettings.PropertyChanged += OnInspectionSettingsChanged;
            DeltaEZoneSettings.PropertyChanged += OnFeatureZoneSettingsChanged;
            BarcodeZoneSettings.PropertyChanged += OnFeatureZoneSettingsChanged;
            NumberRecognitionZoneSettings.PropertyChanged += OnFeatureZoneSettingsChanged;
            m_StorageService.JobSave += OnJobSave;
            m_LaneService.LanesChanged += OnLanesChanged;
            ((IMeasuredLanesService)Services[ServiceType.MeasureLane]).ReferenceImageRequested += LaneService_ReferenceImageRequested;
            m_ReferenceImageService.ReferenceImagePresentChanged += OnReferenceImagePresentChanged;
            m_ReferenceImageService.AutoMatrixChanged += OnAutoMatrixChanged;
            m_DefectQueueService.Released += OnDefectQueueServiceReleased;
            m_DefectQueueService.DefectSelected += OnDefectSelected;
            m_QLinkProductionService.StateChanged += ProductionStateManager_StateChanged;
            m_cameraInfoService.CameraPaused += OnCameraPausedResumed;
            m_cameraInfoService.CameraResumed += OnCameraPausedResumed;
            tsProductionData.MachineStoppedStateChanged += Production_MachineStoppedStateChanged;
            SystemProvider.Instance.RequestProductionStateChangeEvent += OnProductionStateChangeRequest;
            SystemProvider.Instance.MeasurementZoneSettingsChangedEvent += SystemProvider_MeasurementZoneSettingsChangedEvent;
            SystemProvider.Instance.GrabNewReferenceImageEvent += GrabNewReferenceImage;
            SystemProvider.Instance.GrabNewReferenceImageSequenceEvent += GrabNewReferenceImageSequence;
            SystemProvider.Instance.DialogShownEvent += SystemProvider_BeforeDialogShownEvent;
            SystemProvider.Instance.DialogClosedEvent += SystemProvider_AfterDialogClosedEvent;
            SystemProvider.Instance.UpdateInfosEvent += _inv_UpdateInfos;
            // The right click on the reference button and the lane button show it with its view.
            m_LaneConfigurationViewModel = new LaneConfigurationViewModel();
            m_MVVMService.RegisterViewableContentWithConcreteVM<LaneConfigurationView>(m_LaneConfigurationViewModel);

            HandleCameraErrorStatusVisibility();
            OnRepeatLengthChanged();
            AttachServiceUIHandler();
            // The roll map of the current roll, as a roll reset makes it for the next one.
            CreateDynamicRollMapWindowAndData();
            StartDataProcessing();
            m_featureControl.OnAfterMainWindowShown();
            GuiUpdateTimer.Start();
        }

        /// <summary>The blob filter the repeats are inspected with; a ReinitBlobFilterTask renews it.</summary>
        private TubeSpeedAlgorithms.nqBlobFilter m_BlobFilter = new TubeSpeedAlgorithms.nqBlobFilter();

        /// <summary>
        /// Starts the consumer of the sequential tasks: repeats cut from the striped ring buffer go
        /// through ProcessStripedBitmapRingBufferSnapshot, the other tasks through HandleSequentialTask.
        /// </summary>
        private void StartDataProcessing()
        {
            DataProcessing.StartDataProcessingThread(
                (repeatCounterTotal, processedLines, nextLine) => ProcessStripedBitmapRingBufferSnapshot(repeatCounterTotal, processedLines, nextLine, m_BlobFilter),
                HandleSequentialTask,
                m_CameraSettings.DataProcessingThreadPriority);
        }

        private void HandleSequentialTask(SequentialTask task)
        {
            switch (task)
            {
                case SpecialFromDefectQueueTask defectQueueTask:
                    HandleDefectQueueImage(defectQueueTask);
                    break;
                case ShowDefectImageTask showDefectImageTask:
                    ShowRollmapDefectImage(showDefectImageTask);
                    break;
                case ReinitBlobFilterTask _:
                    m_BlobFilter = new TubeSpeedAlgorithms.nqBlobFilter();
                    break;
                default:
                    log.Debug("Task {0} not handled by the window.", task);
                    break;
            }
        }

        private void TubeScanMain_Layout(object sender, LayoutEventArgs e)
        {
            if (m_suppressRefreshReference)
            {
                return;
            }
            AdjustRepeatZone();
            RefreshLaneDividers();
        }

        private void button_Inspection_Click(object sender, EventArgs e)
        {
            if (m_InspectionService.InspectionEnabled)
            {
                DeactivateInspection();
            }
            else if (CurrentInspectionEnabledStatus)
            {
                ActivateInspection();
            }
        }

        private void butLiveView_Click(object sender, EventArgs e)
        {
            ToggleCameraAcquisition();
        }

        /// <summary>Closes the window again after the save-job question (ApplicationService calls it, too).</summary>
        internal void exitWindow_CloseProgram()
        {
            BeginInvoke(new Action(Close));
        }

        #endregion

        #region reference image and zones

        private void AdjustRepeatZone()
        {
            // The repeat zone takes the height the reference picture got from the scale service.
            panel_RepeatZone.Top = RepeatZoneTop;
            panel_RepeatZone.Height = pictureBox_ReferenceImage.Height;
            panel_RepeatZone.Invalidate();
        }

        /// <summary>Shows the new reference in the repeat zone (the setter crops and turns it).</summary>
        private void UpdateReferenceImage(IReferenceRepeatInfo refInfo)
        {
            ReferenceImage = refInfo.CurrentSelection.ToBitmap(refInfo.ColumnsInUse, refInfo.RowsInUse, false);
        }

        /// <summary>Brings back what discarding the reference hid.</summary>
        private void UpdateReferenceImageControls()
        {
            panel_RegistrationSampleZone.Visible = true;
            LaneControlsSetEnabledState(true);
            pictureBox_ReferenceImageOverlay.Refresh();
        }

        /// <summary>The measurement results are drawn on the reference overlay.</summary>
        private void RefreshMeasurementData()
        {
            pictureBox_ReferenceImageOverlay.Refresh();
        }

        private void RefreshLaneDividers()
        {
            panel_LaneButtonsExtended.Refresh();
            pictureBox_ReferenceImageOverlay.Refresh();
        }

        private void LaneControlsSetEnabledState(bool enabled)
        {
            butSetNoOfLanes.Enabled = enabled && !m_InspectionService.InspectionEnabled;
            butImagesPerLane.Enabled = enabled && !m_InspectionService.InspectionEnabled;
            panel_LaneButtonsExtended.Enabled = enabled;
        }

        /// <summary>
        /// The search offsets of the NCC registration, as nqFastNcc64x64 builds them: row 0 holds x,
        /// row 1 holds y, (2x+1)(2y+1) columns scanned row by row from (-x, -y).
        /// </summary>
        private static int[,] FillOffsets(int xDistance, int yDistance)
        {
            var offsets = new int[2, (xDistance * 2 + 1) * (yDistance * 2 + 1)];
            var count = 0;
            for (var y = -yDistance; y <= yDistance; y++)
            {
                for (var x = -xDistance; x <= xDistance; x++)
                {
                    offsets[0, count] = x;
                    offsets[1, count] = y;
                    count++;
                }
            }
            return offsets;
        }

        #endregion

        #region invoked UI updates

        private void _inv_HideDefectQueue()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(_inv_HideDefectQueue));
                return;
            }
            m_DefectQueueService?.Hide();
        }

        private void _inv_SetControlPanelEnabledState(bool enabled)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => _inv_SetControlPanelEnabledState(enabled)));
                return;
            }
            butReference.Enabled = enabled;
            butSetup.Enabled = enabled;
            butSetRepeatLength.Enabled = enabled;
            butRepeatLengthUnitSelect.Enabled = enabled;
            LaneControlsSetEnabledState(enabled && m_ReferenceImageService.ReferenceImagePresent);
        }

        /// <summary>The camera thread's update: the web speed, in the unit the speed caption names.</summary>
        private void _inv_UpdateInfos()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(_inv_UpdateInfos));
                return;
            }
            var speed_m_per_min = m_StatisticsService.AverageMachineSpeed_m_per_sec * 60;
            lblSpeed.Text = (m_UserIOSettings.Metric ? speed_m_per_min : AuxiliaryFunctions.Convert.Length.From_m_To_ft(speed_m_per_min)).ToString("0");
        }

        /// <summary>The roll's repeat count and the defects in the queue (right-aligned where the label ended).</summary>
        private void GuiUpdateTimer_Tick(object sender, EventArgs e)
        {
            button_TotalRepeats.Text = m_RollCounter.RepeatCount.ToString();
            lblDefectsInQueue.Text = m_DefectQueueService.GetDefects().Length.ToString();
            lblDefectsInQueue.Left = m_QueueCounterRight - lblDefectsInQueue.Width;
        }

        private void _inv_ShowTotalCountWindow()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(_inv_ShowTotalCountWindow));
                return;
            }
            ShowTotalCountWindow();
        }

        #endregion

        #region roll reset, report and counters

        private void totalCountWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            totalCountWindow = null;
        }

        private void repeatOverflowWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            repeatOverflowWindow = null;
            button_Inspection.Enabled = CurrentInspectionEnabledStatus;
        }

        private void OnRepeatLengthChanged()
        {
            UpdateRepeatInfo();
            RefreshLaneDividers();
        }

        #endregion

        #region dynamic roll map and recording

        /// <summary>
        /// The image thread of the dynamic roll map: it reads the current roll's defect file and
        /// draws the selected entries into the rewinder image buffers.
        /// </summary>
        private void CreateAndStartDynamicRollMapProcessingThread()
        {
            StopDynamicRollMapProcessingThread();
            var roll = m_OrderService.CurrentRollTicket;
            var defectFile = new TubeRecorder.DefectFile.nqDefectFile(roll.AbsoluteDirectory, TubeRecorder.DefectFileService.DefectFileName);
            if (tsMemory.Instance.mRewinderBuffers == null)
            {
                tsMemory.Instance.CreateRewinderImageBuffers();
            }
            dynamicRollMapProcessingClassObject = new nqDynamicRollMapProcessingClass(tsMemory.Instance.mRewinderBuffers,
                roll.RepeatConfig, defectFile, m_DefectFileService.DefectsData);
        }

        private void StopDynamicRollMapProcessingThread()
        {
            dynamicRollMapProcessingClassObject?.Dispose();
            dynamicRollMapProcessingClassObject = null;
        }

        private void CreateAndStartSnapshotRecordingThread()
        {
            StopSnapshotRecordingThread();
            snapshotRecordingClassObject = new nqSnapshotRecordingClass(tsMemory.Instance.StripedBitmapRingBuffer, m_StorageService.CurrentJobName);
        }

        private void StopSnapshotRecordingThread()
        {
            snapshotRecordingClassObject?.Dispose();
            snapshotRecordingClassObject = null;
        }

        private void MinimizeDynamicRollMapWindow()
        {
            dynamicRollMapWindow?.Window.Dispatcher.InvokeAsync(() => dynamicRollMapWindow?.Window.VisualMinimize());
        }

        private void MinimizeDynamicWindows()
        {
            MinimizeDynamicRollMapWindow();
            m_DefectQueueService?.Minimize();
        }

        private void dynamicRollMap_DefectSelected(ISelectedDefect selected)
        {
            if (selected == null || dynamicRollMapProcessingClassObject == null)
            {
                return;
            }
            dynamicRollMapProcessingClassObject.SelectStorageIndicies(selected, m_DefectFileService.GetWasteMask(selected.DefectPosition));
        }

        private void dynamicRollMap_EvtRelease()
        {
            UnfreezeResultWindows();
        }

        private void dynamicRollMapWindow_CollapsingOrClosing(object sender, CancelEventArgs e)
        {
            // Only an explicit close (DestroyDynamicRollMapWindow) ends the window; otherwise it is iconized.
            if (dynamicRollMapWindow.Window.CloseAction != CloseAction.Close)
            {
                e.Cancel = true;
                dynamicRollMapWindow.Window.VisualMinimize();
                return;
            }
            dynamicRollMapWindow = null;
        }

        private void StopOffline()
        {
            m_featureControl.StopOffline();
        }

        #endregion

        #region closing

        private void StopCameraThread(bool resetAllActiveSignals)
        {
            mEyeThreadClassObject?.StopCameraThread(out _, out _, resetAllActiveSignals);
        }

        /// <summary>
        /// Live view on or off: the camera thread resumes or pauses, and sets CameraAcquisitionEnabled when it has.
        /// </summary>
        private void ToggleCameraAcquisition()
        {
            if (tsProductionData.Instance.CameraAcquisitionEnabled)
                m_cameraInfoService.PauseCamera();
            else
                m_cameraInfoService.StartCamera();
        }

        private void FinishBackgroundWorkers()
        {
            StopDynamicRollMapProcessingThread();
            StopSnapshotRecordingThread();
        }

        private void FinishDynamicWindows()
        {
            DestroyDynamicRollMapWindow();
            settingsWindow?.Dispose();
        }

        /// <summary>Ends the process if the shutdown steps hang.</summary>
        private void StartExitWatchdog()
        {
            var watchdog = new Thread(() =>
            {
                Thread.Sleep(TimeSpan.FromMinutes(1));
                log.Error("Shutdown did not finish within a minute; the process is ended.");
                LogManager.Flush();
                Environment.Exit(1);
            }) { IsBackground = true, Name = "ExitWatchdog" };
            watchdog.Start();
        }

        #endregion
            #region members the other parts call

        private static JalbeNix.ServiceRegistry.ServiceContracts.IJobService JobService => ServiceExtensions.Services[ServiceType.JOB_SERVICE] as JalbeNix.ServiceRegistry.ServiceContracts.IJobService;

        /// <summary>The zone settings as their class (the other parts call its methods by the class name).</summary>
        private ZoneSettings ZoneSettings => m_ZoneSettings;

        /// <summary>Debug keys: F12 shows the debug output.</summary>
        private void CheckKey(Keys keyData)
        {
            if (keyData == Keys.F12)
            {
                new DebugOutput().Show(this);
            }
        }

        /// <summary>The images-per-lane button and its list of counts to choose from.</summary>
        private void GenerateDefectCountButtons()
        {
            lbxImagesPerLane.Items.Clear();
            for (var count = 1; count <= 10; count++)
            {
                lbxImagesPerLane.Items.Add(count);
            }
            lbxImagesPerLane.Visible = false;
            lbxImagesPerLane.SelectedIndexChanged += (s, e) =>
            {
                if (lbxImagesPerLane.SelectedItem is int count)
                {
                    m_RollSettings.ImagesPerLane = count;
                }
            };
            butImagesPerLane.Text = m_RollSettings.ImagesPerLane.ToString();
            butImagesPerLane.Click += (s, e) => lbxImagesPerLane.Visible = !lbxImagesPerLane.Visible;
        }

        /// <summary>The lane button shows the number of lanes.</summary>
        private void GenerateLaneSizeButtons()
        {
            butSetNoOfLanes.Text = m_LaneService.LaneCount.ToString();
            m_LaneService.LanesChanged += (s, allChanged) => BeginInvoke(new Action(() => butSetNoOfLanes.Text = m_LaneService.LaneCount.ToString()));
        }

        /// <summary>
        /// The live image or its orientation changed: the zones drawn on the old image no longer
        /// fit. A rotation also changes the image size, so the reference goes as well.
        /// </summary>
        private void ClearAllZoneData(bool discardReference)
        {
            m_ZoneSettings.ClearZones();
            m_featureControl.ClearAllZones();
            if (discardReference)
            {
                DiscardReferenceImage();
            }
            m_InspectionService.InvalidateMinMaxImages();
        }

        /// <summary>
        /// A taught defect is not reported again: its pixels, grown by the teach dilation, are taken
        /// out of the inspection zones (DefectTeaching).
        /// </summary>
        private void OnTeachDefectEntry(IEnumerable<(Point point, nqDefectBlobFlags Flags)> defectivePixels, int repeatIndex)
        {
            DefectTeaching.Teach(defectivePixels, repeatIndex);
        }

        /// <summary>The live average of the inspection (repeat or coarse), copied into its window on the window's thread.</summary>
        private void _inv_WPFShowAverageImage(Native.ExclusiveNativeBuffer buffer, int columnsInUse, int rowsInUse)
        {
            liveAverageWindowWPF.Dispatcher.Invoke(() => liveAverageWindowWPF.ShowAverageImage(buffer, columnsInUse, rowsInUse));
        }

        /// <summary>The visual settings window is made once (on the window's thread) and shown if asked.</summary>
        private void CreateVisualSettingsWindow(bool show)
        {
            if (visualSettingsWindow == null || visualSettingsWindow.IsDisposed)
            {
                visualSettingsWindow = new VisualSettingsWindow();
            }
            if (show)
            {
                visualSettingsWindow.Show(this);
            }
        }

        /// <summary>The registration of the last repeat in the debug output.</summary>
        private void _inv_UpdateRegistrationText(sRegistration registration, sRegistration fineTuningDelta, double precision)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => _inv_UpdateRegistrationText(registration, fineTuningDelta, precision)));
                return;
            }
            DebugOutput.tbxBestMatch.Text = $"Registration X {registration.RegX} Y {registration.RegY}, fine tuning X {fineTuningDelta.RegX} Y {fineTuningDelta.RegY}, precision {precision:0.000}";
        }

        /// <summary>
        /// The cylinder height (in encoder steps of the traversing camera) changed: the traversing
        /// camera's controller takes its cylinder settings again.
        /// </summary>
        private void SendCylinderHeightToController(int cylinderHeightInEncoderSteps)
        {
            log.Info("Cylinder height for the traversing camera controller: {0} encoder steps.", cylinderHeightInEncoderSteps);
            SystemProvider.Instance.TraversingCamera.RaiseCylinderSettingsChangedEvent();
        }

        /// <summary>No order: the operator enters the roll (order, article and roll ID).</summary>
        private void ShowQLinkRollInfoInputWindow()
        {
            m_QLinkProductionService.RenameRoll(true, RollInfoInput.CreateEmpty(), TubeContracts.Enums.QLink.QLinkRollInfoSelectionFlags.Any);
        }

        #endregion

        #region result windows and offline results

        /// <summary>
        /// A view the strobe window updater painted: a defect image it stopped at (defect queue, roll
        /// map) is the glow manager's offline image, a live repeat its online image, defective when
        /// lanes are wasted.
        /// </summary>
        private void OnStrobeViewUpdated(ViewSnapshot view, WasteInfo wasteInfo)
        {
            if (m_StrobeWindowUpdater.Frozen)
            {
                m_GlowManager.StartOfflineImage(view.Snapshot, null, view.RegX, wasteInfo);
            }
            else
            {
                m_GlowManager.SetOnlineImage(TubeContracts.Infrastructure.OnlineSource.Camera, null, view.Snapshot, null, view.RegX, wasteInfo.WasteMask != 0 ? wasteInfo : null);
            }
        }

        /// <summary>The live image and the feature result windows follow the live repeats again (the windows while inspecting).</summary>
        private void UnfreezeResultWindows()
        {
            m_StrobeWindowUpdater.Unfreeze();
            m_GlowManager.StopOfflineImage();
            if (m_InspectionService.InspectionEnabled)
            {
                m_featureControl.SetResultWindowState(ResultWindowState.active);
            }
        }

        /// <summary>
        /// A defect chosen in the defect queue: the feature result windows stop at it (frozen) until
        /// the queue releases it.
        /// </summary>
        private void SetOfflineInspectionResults(JalbeNix.ServiceRegistry.InspectionResult inspectionResult, int repeatId)
        {
            if (inspectionResult == null)
            {
                return;
            }
            log.Debug("Results of repeat {0} shown.", repeatId);
            m_featureControl.SetResultWindowState(ResultWindowState.frozen);
        }

        /// <summary>An event chosen in the roll map: the feature result windows stop at it.</summary>
        private void SetOfflineInspectionResults(InspectionDefectType defectType, int defectPosition)
        {
            log.Debug("Roll map entry {0} at {1} shown.", defectType, defectPosition);
            m_featureControl.SetResultWindowState(ResultWindowState.frozen);
        }

        /// <summary>The flag is true when the roll map is unfrozen, false when it is frozen.</summary>
        private void dynamicRollMap_FreezeClicked(bool unfreezing)
        {
            m_Dispatcher.InvokeAsync(() =>
            {
                if (unfreezing)
                {
                    UnfreezeResultWindows();
                }
                else
                {
                    m_featureControl.SetResultWindowState(ResultWindowState.frozen);
                }
            });
        }

        #endregion

        #region workflow counter and PDF report

        /// <summary>The workflow button shows the net labels (or repeats) of the order's rolls.</summary>
        private void SetWorkflowCounterText(bool showRepeats)
        {
            var order = m_OrderService.Current;
            button_WorkflowLabels.Text = (showRepeats ? order.TotalNettoRepeats : order.TotalNettoLabels).ToString();
        }

        /// <summary>The PDF report of a roll, made by the report service (shown when it is done, if asked).</summary>
        private void CreateReport(string rollId, int rollNumber, bool show)
        {
            m_PdfReportService.CreateReport(rollId, Brilato.Core.SystemSettings.PdfReport.PdfReportSetup.Generate(rollNumber), show);
        }

        /// <summary>
        /// Asks whether to create the PDF report and show it: of the current roll, or of the roll
        /// that a reset just finished.
        /// </summary>
        private void AskToCreateAndShowPdfReport(Form owner, bool useCurrentRoll)
        {
            var roll = m_OrderService.CurrentRollTicket;
            var text = $"Create and show the PDF report of roll {roll?.RollID}?";
            using (createReportWindow = new Form { TopMost = true })
            {
                var create = MessageBox.Show(owner ?? createReportWindow, text, Application.ProductName, MessageBoxButtons.YesNo) == DialogResult.Yes;
                createReportWindow = null;
                if (create && roll != null)
                {
                    m_PdfReportService.UseCurrentRoll = useCurrentRoll;
                    CreateReport(roll.RollID, roll.RollNumber, true);
                }
            }
        }

        private void totalCountWindow_CreateAndShowPdfReportEventHandler(object sender, EventArgs e)
        {
            AskToCreateAndShowPdfReport(sender as Form, true);
        }

        #endregion
    }
}

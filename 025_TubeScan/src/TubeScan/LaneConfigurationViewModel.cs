/*
 * Backs the lane settings dialog by mirroring lane count and width, web offset and auto-matrix
 * thresholds into bindable properties, and pushing edits back through ApplySettings and
 * UpdateLanes. The constructor subscribes to the settings objects, the lane service and the
 * reference image service, so changes made elsewhere flow into the fields. Reload and
 * OnLanesChanged write the backing fields directly and then raise one empty-name PropertyChanged
 * that refreshes every binding. Threshold and AutoLane edits start a 100 ms dispatcher timer whose
 * tick waits for a quiet period before running UpdateLanes with auto-matrix detection. UpdateLanes
 * deactivates inspection once per Reload, applies settings, redefines the lanes through the lane
 * service and reads the resulting count and width back.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using Brilato.Core;
using Brilato.Core.SystemSettings;
using JalbeNix.Lanes;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.ReferenceImage;
using TubeContracts.MVVM;
using TubeContracts.Pattern;
using TubeResources;
using TubeWpfControls.Commands;

namespace TubeScan
{
    public class LaneConfigurationViewModel : INotifyPropertyChanged, IViewModelBase, IHideChildWindows
    {
        /// <summary>
        /// Both events start with a no-op handler, so they can be raised without a null check;
        /// NotifyPropertyChange relies on this when it calls PropertyChanged.Invoke directly.
        /// </summary>
        public event Action RequestClose = () => { };
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

        #region Construction

        /// <summary>
        /// Field initializers run before this body, so m_LaneService and m_delayedAutoMatrixTimer
        /// already exist when the handlers are attached below.
        /// </summary>
        public LaneConfigurationViewModel()
        {
            // Every command's CanExecute returns true, so the buttons are never disabled through
            // the commands themselves.
            Cancel = new ActionCommand((object p) => Canceled(), (object p) => true);
            Ok = new ActionCommand((object p) => Confirmed(), (object p) => true);
            ExecuteAutoMatrix = new ActionCommand((object p) => RunAutoMatrix(), (object p) => true);
            ExecuteReferenceImage = new ActionCommand((object p) => TakeNewReference(), (object p) => true);
            ClearAutoMatrix = new ActionCommand((object p) => ClearAutoMatrixZone(), (object p) => true);

            #region Init Events
            AutoMatrixDetectionSettings.PropertyChanged += new PropertyChangedEventHandler(OnAutoMatrixDetectionSettingsChanged);
            m_LaneService.LanesChanged += OnLanesChanged;
            DistortionOffsetSettings.PropertyChanged += new PropertyChangedEventHandler(OnDistortionOffsetSettingsChange);
            m_delayedAutoMatrixTimer.Tick += OnDelayedAutoMatrixTimerTick;
            // The 100 ms interval is only the polling rate; the real wait before an auto-matrix
            // run is UpdateDelay_ms, which the tick handler checks.
            m_delayedAutoMatrixTimer.Interval = TimeSpan.FromMilliseconds(100.0);
            ReferenceImageService.AutoMatrixChanged += OnAutoMatrixChanged;
            ReferenceImageService.PropertyChanged += new PropertyChangedEventHandler(OnReferenceImageServiceChanged);
            InspectionSettings.PropertyChanged += new PropertyChangedEventHandler(OnInspectionSettingsChanged);
            #endregion

            // Reload sets backing fields rather than properties, so construction does not start
            // the timer, call UpdateLanes or deactivate inspection.
            Reload(false, true);
        }        

        #endregion

        #region Properties

        public string Title { get { return (UserMessages.LANE_SETTINGS); } }

        public bool LanesVisible { get; set; } = true;

        public ICommand Ok { get; private set; }

        public ICommand Cancel { get; private set; }

        public ICommand ExecuteAutoMatrix { get; private set; }

        public ICommand ExecuteReferenceImage { get; private set; }

        public ICommand ClearAutoMatrix { get; private set; }

        /// <summary>
        /// Raises a notification only on a real change; the value comes from Reload, from reference
        /// image service events and from auto-matrix state changes.
        /// </summary>
        public bool ControlsEnabled
        {
            get => m_ControlsEnabled;
            set
            {
                if (value != m_ControlsEnabled)
                {
                    m_ControlsEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        #endregion

        #region Methods

        public void HideChildWindows()
        {
        }

        /// <summary>
        /// The settings are applied first so the grab uses the values currently in the dialog;
        /// InvokeAsync queues the grab on the current thread's dispatcher, so it runs after this
        /// command handler returns.
        /// </summary>
        private void TakeNewReference()
        {
            ApplySettings();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() =>
            {
                TubeScanMain.Instance.GrabNewReferenceImage();
            });
        }

        /// <summary>
        /// None and Running disable the controls and pump the dispatcher so the disabled state is
        /// drawn; every other state re-enables them.
        /// </summary>
        private void OnAutoMatrixChanged(AutoMatrixState state)
        {
            switch (state)
            {
                case AutoMatrixState.None:
                case AutoMatrixState.Running:
                    ControlsEnabled = false;
                    AllowUIToUpdate();
                    break;
                default:
                    ControlsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Pumps the dispatcher in place. A Render-priority callback clears frame.Continue, so
        /// PushFrame processes queued work up to render priority and then returns. The following
        /// synchronous Background-priority Invoke also drains lower-priority items. This must run
        /// on the dispatcher's own thread.
        /// </summary>
        private void AllowUIToUpdate()
        {
            DispatcherFrame frame = new DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                new System.Windows.Threading.DispatcherOperationCallback(delegate (object parameter)
                {
                    frame.Continue = false;
                    return null;
                }), null);

            System.Windows.Threading.Dispatcher.PushFrame(frame);
            // Need this because pushing the frame does not guarantee that UI has been rendered
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));
        }

        /// <summary>
        /// Waits for a quiet period after the last request. Example with UpdateDelay_ms = 500: a
        /// threshold change at t=0 and another at t=300 move the last request time to 300. Ticks
        /// then run every 100 ms until more than 500 ms have passed since t=300, so the first
        /// update comes after t=800. That tick runs UpdateLanes(true, true) and stops the timer.
        /// </summary>
        private void OnDelayedAutoMatrixTimerTick(object sender, EventArgs e)
        {
            if (m_laneUpdateRequested)
            {
                m_suppressAutoMatrixUpdateRequests = true; // don't execute additional auto matrix detections while auto matrix executes, because it might take some time
                if ((DateTime.Now - m_lastUpdateRequestTime).TotalMilliseconds > AutoMatrixDetectionSettings.UpdateDelay_ms)
                {
                    m_laneUpdateRequested = false; // done
                    // Renews the lanes and runs auto-matrix detection. UpdateLanes also resets the
                    // last request time, and suppression is lifted only after it returns.
                    UpdateLanes(true, true);
                    m_suppressAutoMatrixUpdateRequests = false;
                    m_delayedAutoMatrixTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Clears the auto-matrix flag on the reference info, resets the zone data held in
        /// production data and redisplays the reference image.
        /// </summary>
        private void ClearAutoMatrixZone()
        {
            ReferenceImageService.ReferenceImageInfo.HasAutoMatrix = false;
            Brilato.Core.tsProductionData.Instance.ZoneProcessing.ResetAutoMatrixData();
            TubeScanMain.Instance.ShowNewReference();
        }

        /// <summary>
        /// Does nothing without a reference image. The detection area spans horizontally between
        /// the outer inspection lane boundaries and vertically over all rows in use. For example,
        /// boundaries 120 and 880 with RowsInUse 2000 give a rectangle at (120, 0) that is 760 wide
        /// and 2000 high. AutoLane is passed through as a flag.
        /// </summary>
        private void RunAutoMatrix()
        {
            IReferenceRepeatInfo referenceImageInfo = ReferenceImageService.ReferenceImageInfo;
            if (!referenceImageInfo.IsEmpty)
            {
                var lanes = LaneService.GetInspectionLanes();
                Rectangle section = Rectangle.FromLTRB(lanes.GetLeftInspectionLaneBoundary(), 0, lanes.GetRightInspectionLaneBoundary(), referenceImageInfo.RowsInUse);
                ReferenceImageService.RunAutoMatrix(referenceImageInfo, section, AutoLane, true, true);
            }
        }

        /// <summary>
        /// A WebOffsetMM change goes through the WebOffset setter. Because the setting already
        /// equals the new value, the setter only stores the value and notifies, without writing it
        /// back.
        /// </summary>
        private void OnDistortionOffsetSettingsChange(object sender, PropertyChangedEventArgs e)
        {
            var propertyName = e.PropertyName;
            switch (propertyName)
            {
                case "WebOffsetMM":
                    WebOffset = DistortionOffsetSettings.WebOffsetMM;
                    break; 
                case "AllowWebMovement":
                    // WebOffsetVisible reads AllowWebMovement directly, so a notification is all
                    // it needs.
                    NotifyPropertyChange(nameof(this.WebOffsetVisible));
                    break;
            }
        }

        /// <summary>
        /// Routes external setting changes through the property setters so bindings are notified.
        /// An external Threshold change therefore also starts the timer and requests a delayed
        /// auto-matrix run. An external LaneDetectionEnabled change reaches the AutoLane setter,
        /// which either schedules an update or calls UpdateLanes at once.
        /// </summary>
        private void OnAutoMatrixDetectionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            var propertyName = e.PropertyName;
            switch (propertyName)
            {
                case "ThresholdAsGrayValue":
                    Threshold = AutoMatrixDetectionSettings.ThresholdAsGrayValue;
                    break;
                case "MinimumMatrixDetectionThresholdInGrayValues":
                    MinThreshold = AutoMatrixDetectionSettings.MinimumMatrixDetectionThresholdInGrayValues;
                    break;
                case "MaximumMatrixDetectionThresholdInGrayValues":
                    MaxThreshold = AutoMatrixDetectionSettings.MaximumMatrixDetectionThresholdInGrayValues;
                    break;
                case "LaneDetectionEnabled":
                    AutoLane = AutoMatrixDetectionSettings.LaneDetectionEnabled;
                    break;
                case "WebDetectionEnabled":
                    AutoWeb = AutoMatrixDetectionSettings.WebDetectionEnabled;
                    break;
                case "LabelTopCorrectionEnabled":
                    LabelTop = AutoMatrixDetectionSettings.LabelTopCorrectionEnabled;
                    break;
                case "Enabled":
                    // AutoMatrix needs both the detection setting and fine inspection. The same
                    // formula appears in OnInspectionSettingsChanged and Reload, so all three must
                    // change together.
                    AutoMatrix = AutoMatrixDetectionSettings.Enabled && InspectionSettings.UseFineInspection;
                    break;
            }
        }

        private void OnInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "UseFineInspection")
            {
                AutoMatrix = AutoMatrixDetectionSettings.Enabled && InspectionSettings.UseFineInspection;
            }
        }

        /// <summary>
        /// Invoke runs the assignment on the dispatcher captured at construction, so
        /// ControlsEnabled and its notification happen on that thread whichever thread raised the
        /// event; the lambda's return value is not used.
        /// </summary>
        private void OnReferenceImageServiceChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IReferenceImageService.CameraRepeatY):
                case nameof(IReferenceImageService.ReferenceImagePresent):
                    m_Dispatcher.Invoke(() =>
                    {
                        return ControlsEnabled = InspectionSettings.UseFineInspection && ReferenceImageService.ReferenceImagePresent;
                    });
                    break;
            }
        }

        /// <summary>
        /// Resyncs from the lane service through the fields, not the setters, so no UpdateLanes
        /// call is triggered. NaN never equals NaN, so the inner check skips the assignment when
        /// both widths are NaN. Going from NaN to 25.0 does assign.
        /// </summary>
        private void OnLanesChanged(object sender, Boolean e)
        {
            if (m_LaneCount != m_LaneService.LaneCount)
            {
                m_LaneCount = m_LaneService.LaneCount;
            }
            double curLaneWidth = m_LaneService.GetWebLanes().GetLaneWidth();
            if (m_LaneWidth != curLaneWidth)
            {
                // Passes unless both values are NaN.
                if (!Double.IsNaN(m_LaneWidth) || !Double.IsNaN(curLaneWidth))
                {
                    m_LaneWidth = curLaneWidth;
                }
            }
            // An empty property name refreshes every binding, including LaneDetectionPossible,
            // which has no notification of its own.
            PropertyChanged(this, new PropertyChangedEventArgs(String.Empty));
        }

        /// <summary>
        /// Resets m_InspectionDeactivated, so the next UpdateLanes deactivates inspection again.
        /// TopDetectionVisible and LanesVisible are plain auto-properties and rely on the final
        /// empty-name event to reach the view.
        /// </summary>
        public void Reload(bool topDetectionVisible = false, bool lanesVisible = true)
        {
            m_LaneCount = m_LaneService.LaneCount;
            m_LaneWidth = m_LaneService.GetWebLanes().GetLaneWidth();
            m_Threshold = AutoMatrixDetectionSettings.ThresholdAsGrayValue;
            m_MinThreshold = AutoMatrixDetectionSettings.MinimumMatrixDetectionThresholdInGrayValues;
            m_MaxThreshold = AutoMatrixDetectionSettings.MaximumMatrixDetectionThresholdInGrayValues;
            m_AutoMatrix = AutoMatrixDetectionSettings.Enabled && InspectionSettings.UseFineInspection;
            m_AutoLane = AutoMatrixDetectionSettings.LaneDetectionEnabled;
            m_WebOffset = DistortionOffsetSettings.WebOffsetMM;
            m_ControlsEnabled = InspectionSettings.UseFineInspection && ReferenceImageService.ReferenceImagePresent;
            TopDetectionVisible = topDetectionVisible;
            this.LanesVisible = lanesVisible;
            m_InspectionDeactivated = false;

            PropertyChanged(this, new PropertyChangedEventArgs(String.Empty)); // replacement for all properties
        }

        /// <summary>
        /// The byte cast drops any fractional part, so 127.8 is stored as 127. Writing WebOffsetMM
        /// raises the settings event, which returns to the WebOffset setter with an equal value and
        /// changes nothing.
        /// </summary>
        public void ApplySettings()
        {
            AutoMatrixDetectionSettings.ThresholdAsGrayValue = (byte)Threshold;
            AutoMatrixDetectionSettings.LaneDetectionEnabled = AutoLane;
            DistortionOffsetSettings.WebOffsetMM = WebOffset;
        }

        #endregion


        #region Backbinding Properties
        // Backbindings

        #region Lane Count
        public int LaneCount
        {
            get => m_LaneCount;
            // Clamps the count to 1..MaximumNumberOfLanes and derives the width from the current
            // divider span. Example: MaxWidth 1000, MinLaneWidthMM 120, Width 900 and value 10
            // give a width of 90, raised to 120. Since 10 × 120 = 1200 exceeds 1000, the count
            // becomes (int)(1000 / 120) = 8 and the width becomes 1000 / 8 = 125. Rounding to 5
            // decimals keeps floating-point noise from triggering that reduction.
            set
            {
                if (value > MaximumNumberOfLanes)
                {
                    value = MaximumNumberOfLanes;
                }
                if (value < 1)
                {
                    value = 1;
                }
                double laneWidth = Width / value;
                // Width is NaN when the divider positions are NaN; the full available width is
                // used instead.
                if (Double.IsNaN(laneWidth))
                {
                    laneWidth = MaxWidth;
                }
                if (laneWidth < m_LaneService.MinLaneWidthMM)
                {
                    laneWidth = m_LaneService.MinLaneWidthMM;
                }
                if (Math.Round((laneWidth * value), 5) > Math.Round(MaxWidth, 5))
                {
                    value = (int)(MaxWidth / laneWidth);
                    laneWidth = MaxWidth / value;
                }
                // A NaN width forces an update even when the count is unchanged.
                if (m_LaneCount != value || Double.IsNaN(m_LaneWidth))
                {
                    m_LaneCount = value;
                    if (laneWidth != m_LaneWidth)
                    {
                        m_LaneWidth = laneWidth;
                        NotifyPropertyChange(nameof(LaneWidth));
                    }
                    NotifyPropertyChange();
                    // Redefines the lanes without auto-matrix detection.
                    UpdateLanes(renewLanes: true, executeAutoMatrixDetection: false);
                }
            }
        }

        /// <summary>
        /// The defect output method caps the lane count at 4, 6 or 10, or at the configured maximum
        /// if that is lower; any other method uses the configured maximum alone.
        /// </summary>
        private int MaximumNumberOfLanes
        {
            get
            {
                switch (IOControlSettings.DefectControlMethod)
                {
                    case DefectSignalOutputMethod.RipMethod:
                        return Math.Min(4, LaneDividerSettings.MaxNumberOfLanes);
                    case DefectSignalOutputMethod.DigitalIoMethod:
                        return Math.Min(6, LaneDividerSettings.MaxNumberOfLanes);
                    case DefectSignalOutputMethod.END500_OldSerialMethod:
                        return Math.Min(10, LaneDividerSettings.MaxNumberOfLanes);
                    default:
                        return LaneDividerSettings.MaxNumberOfLanes;
                }
            }
        }

        public double LaneWidth
        {
            get => m_LaneWidth;
            // Clamps the width to [MinLaneWidthMM, MaxWidth] and notifies when a clamp applies. If
            // the existing count no longer fits, it is reduced: with MaxWidth 1000, 6 lanes at 200
            // mm need 1200, so the count becomes 5.
            set
            {
                if (value < m_LaneService.MinLaneWidthMM)
                {
                    value = m_LaneService.MinLaneWidthMM;
                    NotifyPropertyChange();
                }
                if (value > MaxWidth)
                {
                    value = MaxWidth;
                    NotifyPropertyChange();
                }
                if (m_LaneWidth != value)
                {
                    m_LaneWidth = value;
                    if ((m_LaneCount * value) > MaxWidth)
                    {
                        m_LaneCount = ((int)(MaxWidth / value));
                        NotifyPropertyChange(nameof(LaneCount));
                    }
                    NotifyPropertyChange();
                    UpdateLanes(renewLanes: true, executeAutoMatrixDetection: false);
                }
            }
        }

        #endregion Lane Count

        #region Web Offset
        public bool WebOffsetVisible { get => DistortionOffsetSettings.AllowWebMovement; }
        public bool TopDetectionVisible { get; set; }

        /// <summary>
        /// m_UpdatingOffset blocks the re-entrant call caused by the settings event that the write
        /// raises. After writing, the setting is read back, and that read-back value is what the
        /// field keeps. When m_Restoring is set, only the field is updated.
        /// </summary>
        public double WebOffset
        {
            get => m_WebOffset;
            set
            {
                if (!m_UpdatingOffset && value != m_WebOffset)
                {
                    if (m_Restoring)
                    {
                        m_WebOffset = value;
                        NotifyPropertyChange();
                        return;
                    }
                    if (DistortionOffsetSettings.WebOffsetMM != value)
                    {
                        m_UpdatingOffset = true;
                        DistortionOffsetSettings.WebOffsetMM = value;
                        m_UpdatingOffset = false;
                        value = DistortionOffsetSettings.WebOffsetMM;
                    }
                    if (m_WebOffset != value)
                    {
                        m_WebOffset = value;
                        NotifyPropertyChange();
                    }
                }
            }
        }
        #endregion Web Offset

        #region Auto Matrix
        /// <summary>
        /// Besides storing the value, this starts the timer and marks an update request, so slider
        /// movement leads to one delayed auto-matrix run. The value reaches the settings only
        /// through ApplySettings, which UpdateLanes calls.
        /// </summary>
        public double Threshold
        {
            get => m_Threshold;
            set
            {
                if (m_Threshold != value)
                {
                    m_delayedAutoMatrixTimer.Start();
                    m_Threshold = value;
                    RequestUpdate();
                    NotifyPropertyChange();
                }
            }
        }

        public double MinThreshold
        {
            get => m_MinThreshold;
            set
            {
                if (m_MinThreshold != value)
                {
                    m_MinThreshold = value;
                    NotifyPropertyChange();
                }
            }
        }

        public double MaxThreshold
        {
            get => m_MaxThreshold;
            set
            {
                if (m_MaxThreshold != value)
                {
                    m_MaxThreshold = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool AutoMatrix
        {
            get => m_AutoMatrix;
            set
            {
                if (m_AutoMatrix != value)
                {
                    m_AutoMatrix = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// True only with exactly one lane. The LaneCount setter does not notify this property; it
        /// is refreshed by the empty-name events.
        /// </summary>
        public bool LaneDetectionPossible => LaneCount == 1;

        /// <summary>
        /// Enabling schedules a delayed auto-matrix update like a Threshold change. Disabling calls
        /// UpdateLanes at once without renewing lanes, which still deactivates inspection and
        /// writes LaneDetectionEnabled through ApplySettings.
        /// </summary>
        public bool AutoLane
        {
            get => m_AutoLane;
            set
            {
                if (m_AutoLane != value)
                {
                    m_AutoLane = value;
                    NotifyPropertyChange();
                    if (m_AutoLane)
                    {
                        m_delayedAutoMatrixTimer.Start();
                        RequestUpdate();
                    }
                    else
                    {
                        UpdateLanes(renewLanes: false, executeAutoMatrixDetection: false);
                    }
                }
            }
        }

        /// <summary>
        /// LabelTop and AutoWeb have no backing fields; they read and write the setting directly,
        /// so changes take effect immediately rather than through ApplySettings.
        /// </summary>
        public bool LabelTop
        {
            get => AutoMatrixDetectionSettings.LabelTopCorrectionEnabled;
            set
            {
                if (AutoMatrixDetectionSettings.LabelTopCorrectionEnabled != value)
                {
                    AutoMatrixDetectionSettings.LabelTopCorrectionEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool AutoWeb
        {
            get => AutoMatrixDetectionSettings.WebDetectionEnabled;
            set
            {
                if (AutoMatrixDetectionSettings.WebDetectionEnabled != value)
                {
                    AutoMatrixDetectionSettings.WebDetectionEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        #endregion

        #endregion

        #region Dialogs

        /// <summary>
        /// Resets the repeat count without asking, re-enables butSetNoOfLanes on the main instance
        /// and then writes the dialog values to the settings.
        /// </summary>
        private void Confirmed()
        {
            TubeScanMain.Instance.RepeatCountResetEventHandler(isStateChangeRequested: false, askForConfirmation: false);
            TubeScanMain.Instance.butSetNoOfLanes.Enabled = true;
            ApplySettings();
        }

        private void Canceled()
        {
        }

        #endregion

        #region Private Members

        private int m_LaneCount;              // lanecount
        private double m_LaneWidth;           // lanewidth
        private double m_WebOffset;           // webofffset

        private double m_Threshold;
        private double m_MaxThreshold = 100;
        private double m_MinThreshold;

        private bool m_AutoMatrix;
        private bool m_AutoLane;

        /// <summary>
        /// When set, UpdateLanes returns at once and WebOffset stores values without writing the
        /// setting.
        /// </summary>
        private bool m_Restoring;
        /// <summary>
        /// Makes DeactivateInspection call the main instance only once until Reload clears it.
        /// </summary>
        private bool m_InspectionDeactivated;

        private bool m_Updating;
        private bool m_UpdatingOffset;
        private volatile bool m_Updated;

        private bool m_ControlsEnabled;

        /// <summary>
        /// Set by RequestUpdate and cleared by the timer tick just before it runs UpdateLanes.
        /// </summary>
        private bool m_laneUpdateRequested;
        /// <summary>
        /// The time of the last request or update; the timer tick measures the quiet period from
        /// it.
        /// </summary>
        private DateTime m_lastUpdateRequestTime = DateTime.Now;
        /// <summary>
        /// While set, RequestUpdate only refreshes the timestamp and does not set
        /// m_laneUpdateRequested.
        /// </summary>
        private bool m_suppressAutoMatrixUpdateRequests;
        private readonly System.Windows.Threading.DispatcherTimer m_delayedAutoMatrixTimer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Captured on the constructing thread; OnReferenceImageServiceChanged marshals onto it.
        /// </summary>
        private Dispatcher m_Dispatcher = Dispatcher.CurrentDispatcher;

        #endregion

        #region Internal Dimensions / Properties

        /// <summary>
        /// Left and Right come from the first and last view lane dividers. Width takes the absolute
        /// difference, so divider order does not matter. MaxWidth is the full span the lane service
        /// allows.
        /// </summary>
        private double Left { get => m_LaneService.GetViewLaneDivider(0).MM; }
        private double Right { get => m_LaneService.GetViewLaneDivider(m_LaneService.LaneDividerCount - 1).MM; }
        private double Width { get => Math.Abs(this.Left - this.Right); }
        private double MaxWidth { get => m_LaneService.MaxRightMM - m_LaneService.MinLeftMM; }

        /// <summary>
        /// The two services are looked up once at construction. The static settings properties
        /// below query the registry on each access, and `as` yields null when an entry has another
        /// type.
        /// </summary>
        private ILaneService m_LaneService = ServiceExtensions.Services[ServiceType.LaneService] as ILaneService;
        private IDistortionService m_DistortionService = ServiceExtensions.Services[ServiceType.DistortionService] as IDistortionService;

        private static ZoneProcessingSettings ZoneProcessingSettings => ServiceExtensions.Settings[SettingsType.ZoneProcessingSettings] as ZoneProcessingSettings;
        private static AutoMatrixDetectionSettings AutoMatrixDetectionSettings => ServiceExtensions.Settings[SettingsType.AutoMatrixDetectionSettings] as AutoMatrixDetectionSettings;
        private static IInspectionSettings InspectionSettings => ServiceExtensions.Settings[SettingsType.InspectionSettings] as IInspectionSettings;
        private static DistortionOffsetSettings DistortionOffsetSettings => ServiceExtensions.Settings[SettingsType.DistortionOffsetSettings] as DistortionOffsetSettings;
        private ILaneDividerSettings LaneDividerSettings => ServiceExtensions.Settings[SettingsType.LaneDividerSettings] as ILaneDividerSettings;
        private IIOControlSettings IOControlSettings => ServiceExtensions.Settings[SettingsType.IOControlSettings] as IIOControlSettings;
        private IReferenceImageService ReferenceImageService => ServiceExtensions.Services[ServiceType.ReferenceImageService] as IReferenceImageService;
        private ILaneService LaneService => ServiceExtensions.Services[ServiceType.LaneService] as ILaneService;
        #endregion Internal Dimensions

        #region Notifyable

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this without
        /// an argument.
        /// </summary>
        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion Notifyable

        #region Lanes
        /// <summary>
        /// Applies the dialog state to the lane service. If the count times the width matches the
        /// current span, the lanes are split evenly. Otherwise they are laid out from the lower
        /// edge with the explicit width. Example: Left 100, Right 700, 3 lanes of 200 give 600 =
        /// 600, so SetLanes(3) is used. Lanes of 180 give 540, so SetLanes(3, 100, 180) is used.
        /// </summary>
        private void UpdateLanes(bool renewLanes, bool executeAutoMatrixDetection)
        {
            if (m_Restoring)
            {
                return;
            }

            // A call made while m_Updating is set only records m_Updated and returns.
            if (m_Updating)
            {
                m_Updated = true;
                return;
            }

            // Inspection is stopped before lane geometry or detection settings change.
            DeactivateInspection();
            ApplySettings();

            if (renewLanes)
            {
                if (executeAutoMatrixDetection)
                {
                    RunAutoMatrix();
                }
                // A NaN width or span also falls back to the even split.
                if (Double.IsNaN(LaneWidth) || Double.IsNaN(Width) || (Math.Round((LaneCount * LaneWidth), 5) == Math.Round(Width, 5)))
                {
                    m_LaneService.SetLanes(LaneCount);
                }
                else
                {
                    var left = this.Left;
                    var right = this.Right;
                    // NaN divider positions are replaced by the lane service's outer bounds.
                    if (Double.IsNaN(left))
                    {
                        left = m_LaneService.MinLeftMM;
                    }
                    if (Double.IsNaN(right))
                    {
                        right = m_LaneService.MaxRightMM;
                    }
                    if (left < right)
                    {
                        m_LaneService.SetLanes(this.LaneCount, left, this.LaneWidth);
                    }
                    else
                    {
                        m_LaneService.SetLanes(LaneCount, right, LaneWidth);
                    }
                }

                // Reads back the count and width the service actually produced, so the fields
                // match the real lanes.
                m_LaneCount = m_LaneService.LaneCount;
                m_LaneWidth = m_LaneService.GetWebLanes().GetLaneWidth();

                NotifyPropertyChange(nameof(this.LaneCount));
                NotifyPropertyChange(nameof(this.LaneWidth));
            }

            m_Updating = true;
            m_Updated = false;

            m_Updating = false;
            if (m_Updated)
            {
                UpdateLanes(renewLanes: false, executeAutoMatrixDetection: false);
            }

            // Restarts the quiet period, so the tick waits a full UpdateDelay_ms after this update
            // before another run.
            SetLastUpdateTime();
        }

        private void SetLastUpdateTime()
        {
            m_lastUpdateRequestTime = DateTime.Now;
        }

        /// <summary>
        /// The timestamp is refreshed on every call, so continued slider movement keeps postponing
        /// the run even while requests are suppressed.
        /// </summary>
        private void RequestUpdate()
        {
            SetLastUpdateTime();
            if (!m_suppressAutoMatrixUpdateRequests)
            {
                m_laneUpdateRequested = true;
            }
        }

        /// <summary>
        /// The main instance is called with disableInspectionButton false, at most once per Reload
        /// cycle.
        /// </summary>
        private void DeactivateInspection()
        {
            if (m_InspectionDeactivated)
            {
                return;
            }

            m_InspectionDeactivated = true;
            TubeScanMain.Instance.DeactivateInspection(disableInspectionButton: false);
        }
        #endregion

        #region bool Topmost
        public bool Topmost => true;
        #endregion
    }
}

/*
 * Draws a scrolling strip of web repeats for a defect queue and keeps it in step with the camera,
 * inspection and placement services. InitializeControl must run first: it sizes the strip from the
 * roll and queue settings, builds the fixed Repeat slots and the DefectSelection over them, and
 * each later call that touches m_RepeatSelection depends on that. While the update timer runs,
 * each tick maps the defect list onto the slots by signal line and repeat ID, shifts the strip by
 * the fractional part of a repeat, and on a machine stop passes selection to DefectSelection.
 * Settings changes are queued to the dispatcher and re-run sizing, marker placement or
 * orientation. All layout values reach the XAML through change-notifying properties.
 */
namespace JalbeNix.DefectQueue.Graphical
{
    using JalbeNix.DefectQueue.Utils;
    using JalbeNix.ServiceRegistry;
    using JalbeNix.Signaling.Interface;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;
    using TubeContracts.Configuration;
    using TubeContracts.Enums;
    using TubeContracts.Hardware;
    using TubeContracts.Infrastructure;
    using TubeContracts.Inspection;
    using TubeWpfControls;
    using TubeWpfControls.Commands;
    using TubeWpfControls.Extensions;

    /// <summary>
    /// Interaction logic for GraphicalDefectQueueControl.xaml
    /// </summary>
    public partial class GraphicalDefectQueueControl : NotifyingUserControl
    {
        /// <summary>
        /// Holds 1 for the forward flow directions and -1 for the mirrored ones, as set by
        /// SetOrientation; the registered default is 1.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(double), typeof(GraphicalDefectQueueControl), new PropertyMetadata(1d));

        /// <summary>
        /// Read as an array snapshot before each pass, so replacing or changing the list through
        /// DefectList during a pass does not affect that pass.
        /// </summary>
        private List<IDefect> m_Defects = new List<IDefect>();
        /// <summary>
        /// Number of Repeat slots shown, always the visible repeat count rounded up plus one; it
        /// bounds every loop over m_Repeats that touches visible slots.
        /// </summary>
        private int _UIRepeatElementsCount = 0;
        private double m_visibleRepeats;
        private TranslationOffsets m_TranslationOffsets = new TranslationOffsets();
        /// <summary>
        /// Both stop flags start true, so the first timer tick sees no stop transition and does not
        /// trigger a selection.
        /// </summary>
        private bool m_WasMachineStopped = true;
        private bool m_MachineStopped = true;
        private bool newerDefectAvailable;
        private bool olderDefectAvailable;
        /// <summary>
        /// Refreshed from the placement settings each time ChangeTargetPosition runs.
        /// </summary>
        private long m_CurrentCameraToTargetLines = 1;
        private long m_DefectCount;
        /// <summary>
        /// Shared with GridRepeats as its LayoutTransform, so changing ScaleX here mirrors the
        /// drawn strip without rebuilding it.
        /// </summary>
        private ScaleTransform m_OrientationTransform = new ScaleTransform(1, 1, 0.5, 0.5);
        private double m_RepeatsTranslationX;
        private double m_TargetPosition_TranslationX;
        private double m_SignalPosition_TranslationX;
        private double m_InspectionPosition_TranslationX;
        private double m_CameraPosition_TranslationX;
        private double _scaledRepeatWidth;
        private double m_scaledRepeatHeight;
        /// <summary>
        /// Length of the visible web span in camera lines, used as the lower bound when looking for
        /// visible defects.
        /// </summary>
        private long shownLines;

        /// <summary>
        /// Allocated once with MaxRepeats + 1 slots; slots at or beyond _UIRepeatElementsCount are
        /// kept hidden rather than removed.
        /// </summary>
        private Repeat[] m_Repeats;
        private int _controlWidth;
        private int m_ControlHeight;
        private double _containerRepeatWidth;
        /// <summary>
        /// Repeat length in lines at the last rearrangement; SelectPlacedDefect compares it with
        /// currentDynamicRepeatLength_lines to decide on a rearrangement.
        /// </summary>
        private double lastDynamicRepeatLength_lines;
        private double currentDynamicRepeatLength_lines;
        private DispatcherTimer uiUpdateTimer;
        private bool m_WasInspectionEnabled;
        private bool m_RemoveRewoundDefects;
        private bool m_RewinderControl;
        private DefectSelection m_RepeatSelection;
        /// <summary>
        /// Repeat ID of the last signal that reached its output, kept only while the roll counter
        /// is past it; Reset sets it back to 0.
        /// </summary>
        private int m_LastReachedSignalRepeatID;

        /// <summary>
        /// Settings and services are fetched from the registry when the field initialisers run,
        /// before the constructor body executes.
        /// </summary>
        private IPlacementSettings m_PlacementSettings = ServiceExtensions.Settings[SettingsType.Placement] as IPlacementSettings;
        private IRollSettings m_RollSettings = ServiceExtensions.Settings[SettingsType.Roll] as IRollSettings;
        private IDefectQueueSettings m_DefectQueueSettings = ServiceExtensions.Settings[SettingsType.DefectQueue] as IDefectQueueSettings;
        private ICameraInfoService m_CameraInfoService = ServiceExtensions.Services[ServiceType.CameraInfo] as ICameraInfoService;
        private IInspectionService m_InspectionInfoService = ServiceExtensions.Services[ServiceType.Inspection] as IInspectionService;
        private IIOControlSettings m_IOControlSettings = ServiceExtensions.Settings[SettingsType.IOControl] as IIOControlSettings;
        private IImageAcquisitionSettings m_ImageAcquisitionSettings = ServiceExtensions.Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings;
        private IHardwareSettings m_HardwareSettings = ServiceExtensions.Settings[SettingsType.Hardware] as IHardwareSettings;
        private ISignalOutput m_SignalOutputService = ServiceExtensions.Services[ServiceType.SignalOutput] as ISignalOutput;
        private IRollCounterReadService m_RollCounter = ServiceExtensions.Services[ServiceType.RollCounter] as IRollCounterReadService;
        private IScanModeInspectionSetting m_ScanModeInspectionSettings = ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;

        internal event Action<IDefect, DefectSelectionAction> DefectSelectedErrorEntry = (d, e) => { };
        internal event Action Released = () => { };

        /// <summary>
        /// Subscribes to settings and signal events and creates the update timer but does not start
        /// it, so nothing refreshes until StartUpdateTimer runs.
        /// </summary>
        public GraphicalDefectQueueControl()
        {
            // In the designer the constructor stops here, so no settings or services are read or
            // subscribed to.
            if (this.InVisualStudio())
            {
                return;
            }

            DataContext = this;
            CommandVerticallyMirror = new ActionCommand(p => MirrorFlowDirection());

            m_RewinderControl = m_IOControlSettings.RewinderControlForCurrentModeEnabled;
            m_RemoveRewoundDefects = m_DefectQueueSettings.RemoveRewoundDefects;

            ((INotifyPropertyChanged)m_RollSettings).PropertyChanged += OnRollSettingsChanged;
            ((INotifyPropertyChanged)m_PlacementSettings).PropertyChanged += OnPlacementSettingsChanged;
            ((INotifyPropertyChanged)m_DefectQueueSettings).PropertyChanged += OnDefectQueueSettingsChanged;
            ((INotifyPropertyChanged)m_IOControlSettings).PropertyChanged += OnIOControlSettingsPropertyChanged;
            m_SignalOutputService.SignalReached += OnSignalOutputServiceSignalReached;

            InitializeComponent();

            // The timer runs at Background priority on the control's dispatcher; its Tick handler
            // is attached only in StartUpdateTimer.
            uiUpdateTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(m_DefectQueueSettings.IntervalInMs)
            };
        }

        public List<IDefect> DefectList
        {
            get { return m_Defects; }
            set { m_Defects = value; }
        }

        internal IRepeat CurrentlySelectedRepeat
        {
            get { return m_RepeatSelection?.Current; }
        }

        public RelayCommand<Repeat> RepeatSelectedCommand { get; private set; }

        public ActionCommand CommandVerticallyMirror { get; private set; }

        public double Orientation
        {
            get { return (double)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Integer division of the int control height, so an odd height rounds down: 101 gives 50.
        /// </summary>
        public double RepeatHalfHeight
        {
            get { return m_ControlHeight / 2; }
        }

        /// <summary>
        /// Records the signal's repeat ID only when the roll counter has already counted past it,
        /// for example repeat 7 with a count of 8.
        /// </summary>
        private void OnSignalOutputServiceSignalReached(ISignal signal)
        {
            int repeatID = signal.Repeat;
            if (m_RollCounter.RepeatCount > repeatID)
            {
                m_LastReachedSignalRepeatID = repeatID;
            }
        }

        /// <summary>
        /// Swaps each flow direction with its opposite and writes the result back to the settings;
        /// a value matching no case becomes LeftToRight. Any redraw comes from
        /// OnDefectQueueSettingsChanged, if the settings raise FlowDirection for this assignment.
        /// </summary>
        private void MirrorFlowDirection()
        {
            FlowDirections mirrored;
            switch (m_DefectQueueSettings.FlowDirection)
            {
                case FlowDirections.LeftToRight:
                    mirrored = FlowDirections.RightToLeft;
                    break;
                case FlowDirections.TopToBottom:
                    mirrored = FlowDirections.BottomToTop;
                    break;
                case FlowDirections.RightToLeft:
                    mirrored = FlowDirections.LeftToRight;
                    break;
                case FlowDirections.BottomToTop:
                    mirrored = FlowDirections.TopToBottom;
                    break;
                default:
                    mirrored = FlowDirections.LeftToRight;
                    break;
            }
            m_DefectQueueSettings.FlowDirection = mirrored;
        }

        /// <summary>
        /// Updates the rewinder flag right away, then queues ChangeTargetPosition on the dispatcher
        /// so the markers are recomputed on the UI thread whichever thread raises the event.
        /// </summary>
        private void OnIOControlSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            if (propertyName == "RewindHandling" || propertyName == "RewinderControlForCurrentModeEnabled" || propertyName == "DefectControlForCurrentModeEnabled")
            {
                m_RewinderControl = m_IOControlSettings.RewinderControlForCurrentModeEnabled;
                Dispatcher.InvokeAsync(() => ChangeTargetPosition());
            }
        }

        /// <summary>
        /// Any change to a camera distance or to the forward/reverse repeat setting moves the
        /// target, camera and signal markers.
        /// </summary>
        private void OnPlacementSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            if (propertyName == "CameraToTarget" || propertyName == "CameraToDefect" || propertyName == "PharmaForwardReverseRepeats")
            {
                Dispatcher.InvokeAsync(() => ChangeTargetPosition());
            }
        }

        /// <summary>
        /// A new physical repeat length resizes the whole strip, because the visible repeat count
        /// and the slot count both depend on it.
        /// </summary>
        private void OnRollSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PhysicalRepeatHeight_mm")
            {
                Dispatcher.InvokeAsync(() => RearrangeRepeatsAfterRepeatLengthChanged(m_RollSettings.PhysicalRepeatHeight_mm));
            }
        }

        /// <summary>
        /// Each relevant setting triggers only the step it affects; RemoveRewoundDefects is a plain
        /// flag copy and is not queued.
        /// </summary>
        private void OnDefectQueueSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "VisibleWebRange":
                    Dispatcher.InvokeAsync(() => RearrangeRepeatsAfterRepeatLengthChanged(m_RollSettings.PhysicalRepeatHeight_mm));
                    break;
                case "IntervalInMs":
                    Dispatcher.InvokeAsync(() => { uiUpdateTimer.Interval = TimeSpan.FromMilliseconds(m_DefectQueueSettings.IntervalInMs); });
                    break;
                case "FlowDirection":
                    Dispatcher.InvokeAsync(() => SetOrientation());
                    break;
                case "VisibleWebRangeBeforeCamera":
                    Dispatcher.InvokeAsync(() => ChangeTargetPosition());
                    break;
                case "RemoveRewoundDefects":
                    m_RemoveRewoundDefects = m_DefectQueueSettings.RemoveRewoundDefects;
                    break;
            }
        }

        /// <summary>
        /// Both skip methods use m_RepeatSelection, so they need InitializeControl to have run
        /// first.
        /// </summary>
        internal void SkipAcceptDefect()
        {
            m_RepeatSelection.Skip(m_ControlHeight, m_Defects);
        }

        internal void SkipNextDefectToBePlaced()
        {
            // Unlike SkipAcceptDefect, this one redraws right away so the skipped state shows
            // without waiting for the next tick.
            m_RepeatSelection.SkipNextDefectToBePlaced(m_Defects);
            UpdateDefectControl();
        }

        /// <summary>
        /// Any FlowDirection value outside the four cases leaves the current orientation unchanged.
        /// </summary>
        private void SetOrientation()
        {
            switch (m_DefectQueueSettings.FlowDirection)
            {
                case FlowDirections.LeftToRight:
                case FlowDirections.TopToBottom:
                    Orientation = 1;
                    m_OrientationTransform.ScaleX = 1;
                    break;
                case FlowDirections.RightToLeft:
                case FlowDirections.BottomToTop:
                    Orientation = -1;
                    m_OrientationTransform.ScaleX = -1;
                    break;
            }
        }

        /// <summary>
        /// Must run before the timer starts and before any selection call: it builds m_Repeats,
        /// which the DefectSelection constructor needs, and creates m_RepeatSelection and
        /// RepeatSelectedCommand.
        /// </summary>
        internal void InitializeControl()
        {
            SetupColors();
            RearrangeRepeatsAfterRepeatLengthChanged(m_RollSettings.PhysicalRepeatHeight_mm);
            // Starts the strip one repeat length to the left, the same offset
            // SetTranslationX_lines produces for a fraction of zero.
            RepeatsTranslationX = -m_scaledRepeatHeight;

            m_RepeatSelection = new DefectSelection(m_Repeats);
            m_RepeatSelection.DefectSelected += RaiseDefectSelectedEvent;
            m_RepeatSelection.LastDefectPlaced += () => Released();

            RepeatSelectedCommand = new RelayCommand<Repeat>(
                p => m_RepeatSelection.Select(p, DefectSelectionAction.Manual),
                p => p.IsDefect || p.Rewound);

            GridRepeats.LayoutTransform = m_OrientationTransform;
        }

        /// <summary>
        /// Each brush is replaced only when its settings string converts to a colour; otherwise the
        /// brush already in the resources stays.
        /// </summary>
        private void SetupColors()
        {
            SetResourceBrush("RepeatColor", m_DefectQueueSettings.RepeatColor);
            SetResourceBrush("DefectColor", m_DefectQueueSettings.DefectColorOutsideTargetDistance);
            SetResourceBrush("SignalColor", m_DefectQueueSettings.DefectColorWithinTargetDistance);
            SetResourceBrush("TargetPositionColor", m_DefectQueueSettings.TargetPositionColor);
            SetResourceBrush("BackgroundColor", m_DefectQueueSettings.BackgroundColor);
            SetResourceBrush("SelectedColor", m_DefectQueueSettings.SelectedColor);
            SetResourceBrush("DirectionArrowColor", m_DefectQueueSettings.DirectionArrowColor);
            SetResourceBrush("RewoundColor", m_DefectQueueSettings.RewoundColor);
            SetResourceBrush("CameraPositionColor", m_DefectQueueSettings.CameraPositionColor);
        }

        private void SetResourceBrush(string resourceName, string value)
        {
            Color color;
            if (ColorConvertion.TryGetColorFromString(value, out color))
            {
                SetResourceBrush(resourceName, color);
            }
        }

        private void SetResourceBrush(string resourceName, Color color)
        {
            Resources[resourceName] = new SolidColorBrush(color);
        }

        /// <summary>
        /// Caps the visible web range at MaxRepeats repeat lengths, then derives the slot count,
        /// scaled sizes and shown line span. Example: a 100 mm repeat, MaxRepeats 10 and a range of
        /// 1500 mm gives 15 ≥ 10, so the range becomes 1000 mm and the slot count ceil(min(10, 10))
        /// + 1 = 11.
        /// </summary>
        private void InitializeControlDimensions(double repeatLength_mm)
        {
            if (m_DefectQueueSettings.VisibleWebRange / repeatLength_mm >= m_DefectQueueSettings.MaxRepeats)
            {
                // Writing the range back may also raise VisibleWebRange, in which case
                // OnDefectQueueSettingsChanged queues another rearrangement.
                m_DefectQueueSettings.VisibleWebRange = Math.Ceiling(repeatLength_mm * m_DefectQueueSettings.MaxRepeats);
            }

            m_visibleRepeats = m_DefectQueueSettings.VisibleWebRange / m_RollSettings.PhysicalRepeatHeight_mm;
            // Because MaxRepeats is the upper bound before rounding up, this count never exceeds
            // MaxRepeats + 1, the length of m_Repeats.
            _UIRepeatElementsCount = (int)Math.Ceiling(Math.Min(m_DefectQueueSettings.MaxRepeats, m_DefectQueueSettings.VisibleWebRange / repeatLength_mm)) + 1;

            ControlHeight = m_DefectQueueSettings.ControlLengthInLateralDirection;
            ControlWidth = m_DefectQueueSettings.ControlLengthInWebDirection - 30;
            ScaledRepeatHeight = m_ControlHeight;
            // With a control width of 600 and 10 visible repeats, each repeat gets 60 units;
            // ScaledRepeatWidth stores into m_scaledRepeatHeight, which the translation math below
            // reads.
            ScaledRepeatWidth = _controlWidth / m_visibleRepeats;
            // Reads the value just stored through ScaledRepeatWidth, so with the example above
            // this gives 60 × 10 = 600.
            ContainerRepeatWidth = m_scaledRepeatHeight * m_visibleRepeats;

            lastDynamicRepeatLength_lines = currentDynamicRepeatLength_lines = m_InspectionInfoService.RepeatLines;
            // Rounded so that, for example, 2.5 repeats of 1000 lines gives 2500 shown lines.
            shownLines = (long)Math.Round(m_visibleRepeats * m_InspectionInfoService.RepeatLines, MidpointRounding.AwayFromZero);

            // Marker positions depend on shownLines and m_scaledRepeatHeight, so they are
            // recomputed only after both are set.
            ChangeTargetPosition();
            SetOrientation();
        }

        /// <summary>
        /// Redraws on every tick while the machine runs, and also on the first tick after the
        /// inspection flag or the stop state changes, so a stopped machine does not redraw forever.
        /// </summary>
        private void UIUpdateTimer_Callback(object sender, EventArgs e)
        {
            bool inspectionEnabled = m_DefectQueueSettings.InspectionEnabled;
            if (!MachineStopped || inspectionEnabled != m_WasInspectionEnabled || m_WasMachineStopped != m_MachineStopped)
            {
                UpdateDefectControl();
            }

            // Only the transition into a stop takes this branch: either a defect is selected for
            // placement or, when that is not allowed, the older/newer flags are refreshed.
            if (m_MachineStopped && m_WasMachineStopped != m_MachineStopped)
            {
                if (m_RepeatSelection.CanSelectOnMachineStop)
                {
                    SelectPlacedDefect();
                }
                else
                {
                    ValidateOtherDefectsAvailable();
                }
            }

            // Both previous values are stored at the end, so each change is handled on exactly one
            // tick.
            m_WasMachineStopped = m_MachineStopped;
            m_WasInspectionEnabled = inspectionEnabled;
        }

        /// <summary>
        /// Does nothing on an empty list or a running machine. When stopped, it redraws, rescales
        /// if the repeat length in lines drifted past the threshold, and then lets DefectSelection
        /// choose within the visible slots.
        /// </summary>
        public void SelectPlacedDefect()
        {
            if (m_Defects.Count() == 0)
            {
                return;
            }

            if (MachineStopped)
            {
                UpdateDefectControl();
                if (Math.Abs(lastDynamicRepeatLength_lines - currentDynamicRepeatLength_lines) > m_DefectQueueSettings.CorrectionThresold)
                {
                    // Converts lines to millimetres for the rearrangement: 1000 lines at 0.1 mm
                    // per line gives a 100 mm repeat.
                    RearrangeRepeatsAfterRepeatLengthChanged(currentDynamicRepeatLength_lines * m_HardwareSettings.StripeCameraResolutionMM);
                    lastDynamicRepeatLength_lines = currentDynamicRepeatLength_lines;
                }
                m_RepeatSelection.SelectPlacedDefect(_UIRepeatElementsCount);
            }
        }

        public void Clean()
        {
            UpdateDefectControl();
        }

        private void UpdateDefectControl()
        {
            DefectCount = DisplayDefects_linesRefCamera();
        }

        /// <summary>
        /// Rebuilds the slot contents from scratch and returns how many defects were placed in
        /// slots. Positions come from signal lines measured back from the current camera signal
        /// line, shifted by the camera offset.
        /// </summary>
        private int DisplayDefects_linesRefCamera()
        {
            // Opens a transaction on every visible slot; the commit loop at the end closes them.
            ClearDefects();

            int displayedDefects = 0;
            int newestRepeatIndex = 0;
            int newestRepeatID = -1;

            CameraStripeInfo lastStripe = m_CameraInfoService.LastCameraStripe;
            InspectedRepeatInfo lastInspectedRepeat = m_InspectionInfoService.LastInspectedRepeat;
            long signalLine = lastStripe.SignalLine;
            long currentSignalLines = signalLine;
            long cameraToTargetLines = m_PlacementSettings.CameraToTarget_lines;
            currentSignalLines += m_TranslationOffsets.CameraPosition.Lines;
            // Only defects with a signal line strictly between this line and currentSignalLines
            // count as visible.
            long lastVisibleLine = currentSignalLines - shownLines;

            try
            {
                m_RepeatSelection.Reset();
                IDefect[] defects = m_Defects.ToArray();
                // The last matching entry in list order is treated as the newest visible defect
                // and anchors the slot mapping for all the others.
                IDefect newestVisibleDefect = defects.LastOrDefault(d => d != null && d.SignalLine < currentSignalLines && d.SignalLine > lastVisibleLine);

                if (newestVisibleDefect != null)
                {
                    long linesToNewest = currentSignalLines - newestVisibleDefect.SignalLine;
                    int repeatIndex = (int)(linesToNewest / currentDynamicRepeatLength_lines);
                    if (repeatIndex < _UIRepeatElementsCount && repeatIndex >= 0)
                    {
                        newestRepeatIndex = repeatIndex;
                        newestRepeatID = newestVisibleDefect.RepeatID;
                        // Aligns the strip to the newest defect; the same 2300 lines give a 0.3
                        // repeat fraction.
                        SetTranslationX_lines(linesToNewest);
                    }

                    foreach (IDefect defect in defects)
                    {
                        if (defect == null)
                        {
                            continue;
                        }

                        // Rewound state is recalculated against the uncorrected camera signal line
                        // before the removal test.
                        defect.SetRewound(signalLine);
                        // Reads as (removal enabled and already flagged) or (rewound and at or
                        // behind the current signal line); either case marks the defect for
                        // removal and keeps it out of the slots.
                        if (m_RemoveRewoundDefects && defect.Remove || defect.Rewound && defect.SignalLine <= signalLine)
                        {
                            defect.Remove = true;
                        }
                        else
                        {
                            // Each repeat-ID step from the anchor is one slot: anchor ID 57 in
                            // slot 2 puts ID 55 in slot 4. If the anchor fell outside the slots,
                            // newestRepeatID stays -1 and any defect with a RepeatID of 0 or more
                            // gets a negative index and is skipped.
                            int index = newestRepeatIndex + (newestRepeatID - defect.RepeatID);
                            if (index < _UIRepeatElementsCount && index >= 0)
                            {
                                Repeat repeat = m_Repeats[index];
                                repeat.IsDefect = !defect.Rewound;
                                repeat.ID = defect.RepeatID;
                                repeat.DistanceToTarget = signalLine - defect.SignalLine - cameraToTargetLines;
                                // A rewound splice defect is not drawn as rewound.
                                repeat.Rewound = defect.Rewound && !defect.InspectionDefectType.HasFlag(InspectionDefectType.Splice);
                                repeat.Skip(defect.Skipped, m_ControlHeight);
                                m_RepeatSelection.FetchNewDefect(repeat);
                                displayedDefects++;
                            }
                        }
                    }
                }
                else
                {
                    // With no visible defect, the strip is aligned to the last inspected repeat's
                    // signal line instead.
                    SetTranslationX_lines(currentSignalLines - m_CameraInfoService.QuerySignalLine(lastInspectedRepeat.CameraLine));
                }

                m_RepeatSelection.ValidateIteration();

                RegisteredRepeat previousRepeat = m_InspectionInfoService.PreviouslyRegisteredRepeat;
                if (previousRepeat != null)
                {
                    // The distance in lines is turned into repeats, shifted by the camera offset
                    // in repeats and scaled by the repeat length on screen.
                    long linesBeforeInspection = previousRepeat.CameraSignalLineBeforeInspection - previousRepeat.SignalLine;
                    InspectionPosition_TranslationX = (linesBeforeInspection / m_InspectionInfoService.RepeatLines + m_TranslationOffsets.CameraPosition.Repeats) * m_scaledRepeatHeight;
                }
            }
            catch
            {
            }

            // Runs after the try block, so each transaction opened in ClearDefects is committed
            // even when an exception ends the loop early.
            for (int i = 0; i < _UIRepeatElementsCount; i++)
            {
                m_Repeats[i].CommitTransaction();
            }

            return displayedDefects;
        }

        /// <summary>
        /// Only the fractional part of a repeat moves the strip, because whole repeats are already
        /// handled by slot indices. Example: 2300 lines over 1000 gives 0.3, × 60 = 18, so the
        /// translation is 18 − 60 = −42.
        /// </summary>
        private void SetTranslationX_lines(long lines)
        {
            double repeats = lines / currentDynamicRepeatLength_lines;
            double fraction = repeats - (int)repeats;
            fraction *= m_scaledRepeatHeight;
            RepeatsTranslationX = fraction - m_scaledRepeatHeight;
        }

        /// <summary>
        /// Acts on the first defect whose repeat ID matches the selected repeat. The selection
        /// event is raised only for defects still in the ring buffer, and Teach selections do not
        /// refresh the older/newer flags.
        /// </summary>
        private void RaiseDefectSelectedEvent(Repeat r, DefectSelectionAction selectionMode)
        {
            try
            {
                foreach (IDefect defect in m_Defects.ToArray())
                {
                    if (defect.RepeatID == r.ID)
                    {
                        if (defect.InRingbuffer)
                        {
                            DefectSelectedErrorEntry(defect, selectionMode);
                        }
                        if (selectionMode != DefectSelectionAction.Teach)
                        {
                            ValidateOtherDefectsAvailable();
                        }
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// For the mirrored directions the two flags are swapped, matching the ScaleX of −1 that
        /// SetOrientation applies to the strip.
        /// </summary>
        private void ValidateOtherDefectsAvailable()
        {
            switch (m_DefectQueueSettings.FlowDirection)
            {
                case FlowDirections.LeftToRight:
                case FlowDirections.TopToBottom:
                    OlderDefectAvailable = m_RepeatSelection.OlderDefectAvailable;
                    NewerDefectAvailable = m_RepeatSelection.NewerDefectAvailable;
                    break;
                case FlowDirections.RightToLeft:
                case FlowDirections.BottomToTop:
                    NewerDefectAvailable = m_RepeatSelection.OlderDefectAvailable;
                    OlderDefectAvailable = m_RepeatSelection.NewerDefectAvailable;
                    break;
            }
        }

        /// <summary>
        /// Resets only the visible slots, matching the range that DisplayDefects_linesRefCamera
        /// fills and commits.
        /// </summary>
        private void ClearDefects()
        {
            OlderDefectAvailable = false;
            NewerDefectAvailable = false;
            for (int i = 0; i < _UIRepeatElementsCount; i++)
            {
                Repeat repeat = m_Repeats[i];
                repeat.BeginTransaction();
                repeat.IsDefect = false;
                repeat.Rewound = false;
                repeat.Skip(false, m_ControlHeight);
                repeat.ID = -1;
            }
        }

        public void SelectOlderDefect()
        {
            // Older selection is bounded by the visible slot count; newer selection takes no
            // bound.
            m_RepeatSelection.SelectOlderDefect(_UIRepeatElementsCount);
        }

        public void SelectNewerDefect()
        {
            m_RepeatSelection.SelectNewerDefect();
        }

        public void TeachDefect()
        {
            m_RepeatSelection.Teach();
        }

        /// <summary>
        /// Recomputes sizes first, then places visible slots at multiples of the scaled repeat
        /// length and parks the rest at hiddenPosition. With 11 visible slots of 60, they sit at 0
        /// to 600 and the hidden ones at 660.
        /// </summary>
        public void RearrangeRepeatsAfterRepeatLengthChanged(double newRepeatLength)
        {
            InitializeControlDimensions(newRepeatLength);
            double hiddenPosition = m_scaledRepeatHeight * _UIRepeatElementsCount;

            // The array is built on the first call only, so later calls reuse the same Repeat
            // objects that DefectSelection holds.
            if (m_Repeats == null)
            {
                Repeats = new Repeat[m_DefectQueueSettings.MaxRepeats + 1];
                for (int i = 0; i < m_Repeats.Length; i++)
                {
                    if (i >= _UIRepeatElementsCount)
                    {
                        Repeats[i] = new Repeat(i, hiddenPosition);
                        m_Repeats[i].IsVisible = false;
                    }
                    else
                    {
                        Repeats[i] = new Repeat(i, i * m_scaledRepeatHeight);
                        m_Repeats[i].IsVisible = true;
                    }
                }
            }

            // Runs on every call, including the first, so slots that move between visible and
            // hidden get updated coordinates.
            for (int i = 0; i < m_Repeats.Length; i++)
            {
                Repeat repeat = m_Repeats[i];
                if (i >= _UIRepeatElementsCount)
                {
                    repeat.UpdateCoordinates(hiddenPosition);
                    repeat.IsVisible = false;
                }
                else
                {
                    repeat.UpdateCoordinates(i * m_scaledRepeatHeight);
                    repeat.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Recomputes the offsets, widens the visible range when the camera or target offset lies
        /// beyond the shown span, and then positions the three markers in scaled repeat units.
        /// </summary>
        public void ChangeTargetPosition()
        {
            m_TranslationOffsets.Reconfigure();

            if (m_TranslationOffsets.CameraPosition.Lines >= shownLines)
            {
                // Setting the range to 1.5 times the camera offset makes it larger than the
                // offset, so the camera marker lies within the shown span.
                m_DefectQueueSettings.VisibleWebRange = m_TranslationOffsets.CameraPosition.MM * 1.5;
            }

            if (m_TranslationOffsets.TargetPosition.Lines >= shownLines)
            {
                // The target offset plus the placement offset is scaled by 1.2, so the new range
                // exceeds that distance.
                m_DefectQueueSettings.VisibleWebRange = (m_TranslationOffsets.TargetPosition.MM + m_ScanModeInspectionSettings.PlacementOffset_mm) * 1.2;
            }

            TargetPosition_TranslationX = m_TranslationOffsets.TargetPosition.Repeats * m_scaledRepeatHeight;
            CameraPosition_TranslationX = m_TranslationOffsets.CameraPosition.Repeats * m_scaledRepeatHeight;
            SignalPosition_TranslationX = m_TranslationOffsets.SignalPosition.Repeats * m_scaledRepeatHeight;
            SignalPosition.Visibility = m_TranslationOffsets.SignalPosition.Visible ? Visibility.Visible : Visibility.Collapsed;
            m_CurrentCameraToTargetLines = m_PlacementSettings.CameraToTarget_lines;
        }

        public void VisualMinimize()
        {
            Symbols.Visibility = Visibility.Collapsed;
        }

        public void VisualRestore()
        {
            Symbols.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clears the selection state and the last reached signal ID; the slots are not redrawn
        /// until the next update.
        /// </summary>
        internal void Reset()
        {
            m_RepeatSelection.Reset();
            m_LastReachedSignalRepeatID = 0;
        }

        /// <summary>
        /// The setter acts only on a real change. When the machine starts and UnselectRepeats
        /// reports a cleared selection, Released is raised before the change notification.
        /// </summary>
        public bool MachineStopped
        {
            get { return m_MachineStopped; }
            set
            {
                if (m_MachineStopped != value)
                {
                    m_MachineStopped = value;
                    if (!value && m_RepeatSelection.UnselectRepeats())
                    {
                        Released();
                    }
                    NotifyPropertyChanged("MachineStopped");
                }
            }
        }

        public int ControlWidth
        {
            get { return _controlWidth; }
            set
            {
                _controlWidth = value;
                NotifyPropertyChanged("ControlWidth");
            }
        }

        public int ControlHeight
        {
            get { return m_ControlHeight; }
            set
            {
                m_ControlHeight = value;
                NotifyPropertyChanged("ControlHeight");
            }
        }

        public double ContainerRepeatWidth
        {
            get { return _containerRepeatWidth; }
            set
            {
                _containerRepeatWidth = value;
                NotifyPropertyChanged("ContainerRepeatWidth");
            }
        }

        public Repeat[] Repeats
        {
            get { return m_Repeats; }
            set
            {
                m_Repeats = value;
                NotifyPropertyChanged("Repeats");
            }
        }

        /// <summary>
        /// Backed by _scaledRepeatWidth, which InitializeControlDimensions sets to the control
        /// height.
        /// </summary>
        public double ScaledRepeatHeight
        {
            get { return _scaledRepeatWidth; }
            set
            {
                _scaledRepeatWidth = value;
                NotifyPropertyChanged("ScaledRepeatHeight");
            }
        }

        /// <summary>
        /// Backed by m_scaledRepeatHeight, the on-screen repeat length that every translation and
        /// slot position is computed from.
        /// </summary>
        public double ScaledRepeatWidth
        {
            get { return m_scaledRepeatHeight; }
            set
            {
                m_scaledRepeatHeight = value;
                NotifyPropertyChanged("ScaledRepeatWidth");
            }
        }

        public double TargetPosition_TranslationX
        {
            get { return m_TargetPosition_TranslationX; }
            set
            {
                m_TargetPosition_TranslationX = value;
                NotifyPropertyChanged("TargetPosition_TranslationX");
            }
        }

        public double SignalPosition_TranslationX
        {
            get { return m_SignalPosition_TranslationX; }
            set
            {
                m_SignalPosition_TranslationX = value;
                NotifyPropertyChanged("SignalPosition_TranslationX");
            }
        }

        /// <summary>
        /// This one and a few others below notify only when the value actually changes, which keeps
        /// redundant binding updates off the timer path.
        /// </summary>
        public double InspectionPosition_TranslationX
        {
            get { return m_InspectionPosition_TranslationX; }
            set
            {
                if (value != m_InspectionPosition_TranslationX)
                {
                    m_InspectionPosition_TranslationX = value;
                    NotifyPropertyChanged("InspectionPosition_TranslationX");
                }
            }
        }

        public double RepeatsTranslationX
        {
            get { return m_RepeatsTranslationX; }
            set
            {
                m_RepeatsTranslationX = value;
                NotifyPropertyChanged("RepeatsTranslationX");
            }
        }

        public double CameraPosition_TranslationX
        {
            get { return m_CameraPosition_TranslationX; }
            set
            {
                if (m_CameraPosition_TranslationX != value)
                {
                    m_CameraPosition_TranslationX = value;
                    NotifyPropertyChanged("CameraPosition_TranslationX");
                }
            }
        }

        public long DefectCount
        {
            get { return m_DefectCount; }
            set
            {
                if (m_DefectCount != value)
                {
                    m_DefectCount = value;
                    NotifyPropertyChanged("DefectCount");
                }
            }
        }

        public bool OlderDefectAvailable
        {
            get { return olderDefectAvailable; }
            set
            {
                if (value != olderDefectAvailable)
                {
                    olderDefectAvailable = value;
                    NotifyPropertyChanged("OlderDefectAvailable");
                }
            }
        }

        public bool NewerDefectAvailable
        {
            get { return newerDefectAvailable; }
            set
            {
                if (value != newerDefectAvailable)
                {
                    newerDefectAvailable = value;
                    NotifyPropertyChanged("NewerDefectAvailable");
                }
            }
        }

        public void StopUpdateTimer()
        {
            if (IsTimerRunning)
            {
                uiUpdateTimer.Stop();
                uiUpdateTimer.Tick -= UIUpdateTimer_Callback;
            }
        }

        /// <summary>
        /// Removing the handler before adding it means the timer never holds it twice, even if it
        /// was left attached earlier.
        /// </summary>
        public void StartUpdateTimer()
        {
            if (!IsTimerRunning)
            {
                uiUpdateTimer.Tick -= UIUpdateTimer_Callback;
                uiUpdateTimer.Tick += UIUpdateTimer_Callback;
                uiUpdateTimer.Start();
            }
        }

        /// <summary>
        /// Reports the DispatcherTimer's enabled state, which both start and stop check before
        /// acting.
        /// </summary>
        public bool IsTimerRunning
        {
            get { return uiUpdateTimer.IsEnabled; }
        }
    }
}

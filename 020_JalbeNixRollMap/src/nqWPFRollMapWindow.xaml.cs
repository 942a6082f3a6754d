/*
 * Hosts the roll map control in a tool window and wires it to the licensing, order, production,
 * reference-image, lane, roll-counter and settings services. Events from the map (defect, event
 * and lane clicks, waste-zone edits, freeze changes) are re-raised as this window's own events,
 * and service notifications are moved onto the UI thread before they touch controls. Most public
 * properties and the background-worker members pass straight through to the map. The window has a
 * second, iconized mode: VisualMinimize shrinks the map with a scale transform into a small fixed
 * box, and a mouse press on the map or a settings change brings back the saved size, style and
 * position.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using JalbeNix.RollMap.UI.Settings;
using JalbeNix.RollMap.UI.Settings.Filter;
using JalbeNix.ServiceRegistry;
using static JalbeNix.ServiceRegistry.ServiceExtensions;
using TubeWpfControls;
using TubeWpfControls.Utilities;
using TubeContracts.Configuration;
using TubeResources;
using AuxiliaryFunctions;
using Brilato.Core;
using Brilato.Licensing;
using TubeContracts.Enums;
using TubeContracts.Enums.QLink;
using TubeContracts.Infrastructure;
using TubeContracts.QLink;
using TubeContracts.QLink.Production;
using TubeContracts.Rollmap;
using TubeSystem.Objects;
using TubeSystem.Objects.RollMap;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;
using System.Linq;
using JalbeNix.UI.Settings.Colors;
using Expression = System.Linq.Expressions.Expression;
using IRollTicket = TubeContracts.QLink.IRollTicket;
using RollMapTracks = TubeSystem.Objects.RollMap.RollmapTrackBuilder;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using JalbeNix.Utils;

namespace JalbeNix.RollMap
{
	public partial class nqWPFRollMapWindow : IHasSyncBackgroundWorker, TubeSystem.Objects.nqIDefectsPresenter, INotifyPropertyChanged
	{
		#region definitions
		/// <summary>
		/// GWL_STYLE and WS_SYSMENU are the Win32 index and style bit used in the SourceInitialized
		/// handler to remove the system menu, and with it the caption buttons.
		/// </summary>
		private const int GWL_STYLE = -16;
		private const int WS_SYSMENU = 0x00080000;
		private const int MaximizeIcon = 0x00010000;
		private const int MinimizeIcon = 0x00020000;

		/// <summary>
		/// Every event starts with an empty handler, so it can be raised without a null check even
		/// when nobody has subscribed.
		/// </summary>
		public event System.Action<SelectedDefect> DefectSelected = (SelectedDefect b) => { };
		public event System.Action<SelectedDefect> DefectTeach = (SelectedDefect b) => { };
		public event System.Action<SelectedDefect> EventSelected = (SelectedDefect b) => { };
		public event System.Action<int, int> LaneSelected = (int b, int e) => { };
		/// <summary>
		/// OnClosing lets the window close only when this holds the enum default; any other value
		/// cancels the close. It is volatile so that a value written on another thread is seen when
		/// a close is requested.
		/// </summary>
		public volatile CloseAction CloseAction = CloseAction.DrawIconized;
		public event System.Action Released = () => { };
		public delegate bool NullResetClickedDelegate(Boolean stateChangeRequested, bool askForConfirmation);
		public nqWPFRollMapWindow.NullResetClickedDelegate NullResetClicked;
		public event FreezeEventHandler FreezeClicked = (Boolean b) => { };

		public event FreezeEventHandler FreezeChanged = (Boolean b) => { };

		public event UserWasteZoneDefinitionEventHandler UserWasteZoneDefined = (UserWasteZoneDefinitionEventArgs b) => { };
		public event UserWasteZoneDefinitionEventHandler UserWasteZoneChanged = (UserWasteZoneDefinitionEventArgs b) => { };
		/// <summary>
		/// Set when the map reports a size change, and read by ArrangeOverride to decide whether
		/// the window height must be recomputed.
		/// </summary>
		private bool sizeChanged = false;
		private bool VisualMinimized;
		/// <summary>
		/// True only for the mouse press that restored an iconized window, so that the same click
		/// does not also select a defect, event or lane.
		/// </summary>
		private bool CurrentlyRestored;
		private double lastLeft;
		private double lastTop;
		private double windowWidth;
		private WindowStyle windowStyle;
		/// <summary>
		/// Target box for the iconized window; the width and height become the scale targets in
		/// SetCalculatedHeight.
		/// </summary>
		int minimizedWindowIconLeft;
		int minimizedWindowIconTop;
		int minimizedWindowIconWidth;
		int minimizedWindowIconHeight;

		/// <summary>
		/// Starts as an empty selection, so the previous, next and teach buttons always have a
		/// position to work from.
		/// </summary>
		TubeSystem.Objects.SelectedDefect m_SelectedDefect = new SelectedDefect();

		/// <summary>
		/// These services are fetched once, when the window is created, and the constructor uses
		/// them without a null check, so they must already be registered by then.
		/// </summary>
		ILicenseService s_licenseService = ServiceExtensions.Services[ServiceType.License] as ILicenseService;
		IQLinkSettings m_QLinkConfig = ServiceExtensions.Settings[SettingsType.QLinkSettings] as IQLinkSettings;
		IMVVMService m_MVVMService = ServiceExtensions.Services[ServiceType.MVVM] as IMVVMService;
		IRollManagementSettings m_RollManagementSettings = ServiceExtensions.Settings[SettingsType.RollManagement] as IRollManagementSettings;
		IQLinkProductionService m_QLinkProductionService = ServiceExtensions.Services[ServiceType.QLinkProduction] as IQLinkProductionService;
		private IReferenceImageService m_ReferenceImageService = ServiceExtensions.Services[ServiceType.ReferenceImage] as IReferenceImageService;
		private IRollCounterReadService m_RollCounterService = ServiceExtensions.Services[ServiceType.RollCounter] as IRollCounterReadService;
		private INextRollService m_NextRollService = ServiceExtensions.Services[ServiceType.NextRoll] as INextRollService;
		/// <summary>
		/// Unlike the fields above, these expression-bodied properties look the service or settings
		/// up again on every access.
		/// </summary>
		private Brilato.Core.ZoneProcessingSettings ZoneProcessingSettings => ServiceExtensions.Settings[SettingsType.ZoneProcessing] as Brilato.Core.ZoneProcessingSettings;
		private IOrderService OrderService => ServiceExtensions.Services[ServiceType.Order] as IOrderService;

		private WindowHandle m_SettingsWindowHandle;
		private IRollMapSettings m_RollMapSettings => ServiceExtensions.Settings[SettingsType.RollMap] as IRollMapSettings;

		#endregion

		#region Properties
		public event PropertyChangedEventHandler PropertyChanged = (object b, PropertyChangedEventArgs e) => { };
		private IRollTicket m_rollTicket;

		public nqWPFRollMapWindow()
		{
			// The window is its own binding source, so XAML can bind to IsInProduction and
			// DebugMode, which raise PropertyChanged.
			this.DataContext = this;

			#region init minimized and maximized window configurations
			minimizedWindowIconLeft = 143;
			minimizedWindowIconTop = nqConst.MinimizedWindowIconTop;
			minimizedWindowIconWidth = 128;
			minimizedWindowIconHeight = 64;
			// Hooked before InitializeComponent so it is in place before the native window exists;
			// the handler detaches itself after one run.
			SourceInitialized += nqWPFRollMapWindow_SourceInitialized;

			#endregion

			this.InitializeComponent();

			// The production panel and rename button are hidden when neither the QLink nor the BSM
			// feature is licensed, or when this is a QLink rewinder, unless production without
			// QLink is configured.
			if (((!s_licenseService.IsLicenseFeatureEnabled(Licenses.QLink) && !s_licenseService.IsLicenseFeatureEnabled(Licenses.BSM)) || s_licenseService.IsQLinkRewinder()) && m_QLinkConfig.UseProductionWithoutQLink == false)
			{
				PanelProductionState.Visibility = Visibility.Collapsed;
				ButtonRenameRoll.Visibility = Visibility.Collapsed;
			}

			rollMap.FlagMenuEnabled = true;

			rollMap.RollMapPropertyChanged += defectControl__PropertyChanged;

			rollMap.UserWasteZoneDefined += defectControl_UserWasteZoneDefined;
			rollMap.UserWasteZoneChanged += defectControl_UserWasteZoneChanged;
			rollMap.PreviewMouseDown += defectControl_PreviewMouseDown;
			rollMap.DefectClicked += defectControl_DefectClicked;
			rollMap.EventClicked += defectControl_ExtraTrackClicked;
			rollMap.LaneClicked += defectControl_LaneClicked;
			rollMap.FreezeChanged += DefectControl_FreezeChanged;

			m_ReferenceImageService.ReferenceImageChanged += OnReferenceImageChanged;
			OrderService.RollChanged += ((Invoker<IRollTicket, IRollTicket, bool>)new Action<IRollTicket, IRollTicket, bool>(UpdateRollInfo)).As<RollChangedDelegate>();
			RollTicket.RollTicketChanged += (Action<RollTicket, string>)(Invoker<RollTicket, string>)new Action<RollTicket, string>(OnTicketChanged);
			m_QLinkProductionService.StateChanged += OnProductionStateChanged;

			// The lane service is the only optional service here; without it ActiveLanes keeps the
			// map's own value.
			var laneService = ServiceExtensions.Services[ServiceType.Lane] as ILaneService;
			if (laneService != null)
			{
				laneService.LanesChanged += OnLanesChanged;
				this.ActiveLanes = laneService.LaneCount;
			}

			rollMap.TrackNames = RollMapTracks.Instance.TrackNames;
			rollMap.ExtraTracks = RollMapTracks.Instance.NumberOfTracks;

			m_SettingsWindowHandle = m_MVVMService.RegisterViewableContent<RollMapSettingsView, RollMapSettingsViewModel>();
			m_MVVMService.RegisterTypeMapping<RollMapColorsView, RollMapColorsViewModel>();
			m_MVVMService.RegisterTypeMapping<DefectCategoryFilterView, DefectCategoryFilterViewModel>();

			m_RollCounterService.AfterReset += OnRollCounterReset;
			m_RollMapSettings.PropertyChanged += OnRollMapSettingsChanged;

			Title = "Dynamic Roll Map";
			this.WindowStyle = System.Windows.WindowStyle.ToolWindow;
			// These setters forward to the roll map, so the initial range is 0 to 5 with the view
			// at 0.
			Minimum = 0.0;
			Maximum = 5.0;
			Position = 0.0;
			// The window stays on top unless a debugger is attached, and the Topmost command-line
			// argument forces it back on even then.
			Topmost = !Debugger.IsAttached || CommandLineParser.Arguments.Instance["Topmost"].IsSet;
			Left = 0;
			Top = 54;
			Width = 1024.0;
			m_RollManagementSettings.PropertyChanged += OnRollManagementSettingsChanged;
			rollMap.ChangeLanesStateControlVisibility(m_RollManagementSettings.AdvancedLaneProcessing);
		}

		private void OnRollCounterReset(int obj)
		{
			// Roll counter resets can arrive off the UI thread, so the call is re-run
			// synchronously on the dispatcher before the map is touched.
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(() => OnRollCounterReset(obj));

				return;
			}
			rollMap.HideSelectedDefectAndEventVisuals();
		}

		private void OnRollMapSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IRollMapSettings.ShowFeaturesOnDefectLanes))
			{
				rollMap.ExtraTracks = RollMapTracks.Instance.NumberOfTracks;

				// When the option is turned off, an iconize followed by a restore recomputes the
				// window size; if the window is already iconized, only the restore takes effect.
				if (!m_RollMapSettings.ShowFeaturesOnDefectLanes)
				{
					//trigger a minimize and a maximize to reset window size when the features on defect lanes
					// are turned off
					VisualMinimize();
					VisualRestore();
				}
			}
		}

		private void OnRollManagementSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IRollManagementSettings.AdvancedLaneProcessing))
			{
				// The UI changes to the lanes settings are happening in a different thread, so we need to invoke the change
				this.Dispatcher.InvokeAsync(() => { rollMap.ChangeLanesStateControlVisibility(m_RollManagementSettings.AdvancedLaneProcessing); });
			}
		}

		private bool m_IsInProduction = false;
		/// <summary>
		/// Raises PropertyChanged only on a real change, so repeated production notifications with
		/// the same state do not refresh the bindings.
		/// </summary>
		public bool IsInProduction
		{
			get { return m_IsInProduction; }
			set
			{
				if (value != m_IsInProduction)
				{
					m_IsInProduction = value;
					NotifyPropertyChanged();
				}
			}
		}

		private bool m_DebugMode = false;
		public bool DebugMode
		{
			get { return m_DebugMode; }
			set
			{
				if (value != m_DebugMode)
				{
					m_DebugMode = value;
					NotifyPropertyChanged();
				}
			}
		}
		#endregion

		#region IHasSyncBackgroundWorker

		public SyncBackgroundWorker backgroundWorker
		{
			// Every worker member forwards to the roll map's own IHasSyncBackgroundWorker
			// implementation.
			get { return ((IHasSyncBackgroundWorker)rollMap).backgroundWorker; }
		}
		public void StopWorker()
		{
			((IHasSyncBackgroundWorker)rollMap).StopWorker();
		}

		public void StartWorker()
		{
			((IHasSyncBackgroundWorker)rollMap).StartWorker();
		}
		public void PauseWorker()
		{
			((IHasSyncBackgroundWorker)rollMap).PauseWorker();
		}
		public void ResumeWorker()
		{
			((IHasSyncBackgroundWorker)rollMap).ResumeWorker();
		}

		#endregion

		#region Event Handling
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// A non-default CloseAction turns a close request into a no-op, so the window stays
			// alive.
			if (this.CloseAction != default(CloseAction))
			{
				e.Cancel = true; // ignore this command

				return;
			}

			// Subscriptions are removed before the worker check, so they are already gone if the
			// close is then deferred.
			OrderService.RollChanged -= ((Invoker<IRollTicket, IRollTicket, bool>)new Action<IRollTicket, IRollTicket, bool>(UpdateRollInfo)).As<RollChangedDelegate>();
			RollTicket.RollTicketChanged -= (Action<RollTicket, string>)(Invoker<RollTicket, string>)new Action<RollTicket, string>(OnTicketChanged);
			m_QLinkProductionService.StateChanged -= OnProductionStateChanged;
			m_ReferenceImageService.ReferenceImageChanged -= OnReferenceImageChanged;

			m_RollCounterService.AfterReset -= OnRollCounterReset;
			m_RollMapSettings.PropertyChanged -= OnRollMapSettingsChanged;
			m_RollManagementSettings.PropertyChanged -= OnRollManagementSettingsChanged;

			var laneService = ServiceExtensions.Services[ServiceType.Lane] as ILaneService;
			if (laneService != null)
			{
				laneService.LanesChanged -= OnLanesChanged;
			}

			// While the map's worker is still running, this close is cancelled, the worker is
			// asked to stop, and the window is passed to it through SetClosePendig.
			if (!backgroundWorker.Completed)
			{
				backgroundWorker.CancelAsync();
				e.Cancel = true;
				backgroundWorker.SetClosePendig(this);
				return;
			}

			base.OnClosing(e);
		}

		private void OnLanesChanged(object sender, bool allChanged)
		{
			// A partial lane change leaves ActiveLanes untouched; only a full change reads the
			// lane count again.
			if (allChanged)
			{
				var laneService = ServiceExtensions.Services[ServiceType.Lane] as ILaneService;
				if (laneService != null)
				{
					ActiveLanes = laneService.LaneCount;
				}
			}
		}

		void DefectControl_FreezeChanged(Boolean isFrozen)
		{
			// Leaving frozen mode clears the current selection: its visuals, the navigation panel
			// and the repeat text.
			if (!isFrozen)
			{
				rollMap.HideSelectedDefectAndEventVisuals();
				SetDefectNavigationEnabled(false);
				this.SelectedRepeatID.Text = string.Empty;
			}

			if (FreezeChanged != null)
			{
				FreezeChanged(isFrozen);
			}
		}

		private void SetDefectNavigationEnabled(bool enabled)
		{
			// Callers include service callbacks, so the call is moved to the UI thread first.
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(() => SetDefectNavigationEnabled(enabled));
				return;
			}
			this.PanelDefectNavigation.IsEnabled = enabled;
			// Both step buttons are turned back on at every call, which undoes a disable left from
			// running past the first or last defect.
			this.ButtonNextDefect.IsEnabled = true;
			this.ButtonPreviousDefect.IsEnabled = true;
		}

		private void OnReferenceImageChanged(bool referenceImagePresent, ulong repeatNumber, double registrationQuality = 0)
		{
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(() => OnReferenceImageChanged(referenceImagePresent, repeatNumber));
				return;
			}
			// Switching production state is allowed when a reference image exists, or when already
			// in production so that production can be left.
			btnProductionState.IsEnabled = referenceImagePresent || m_QLinkProductionService.IsInProduction;
		}

		private void OnTicketChanged(IRollTicket ticket, string propertyName)
		{
			// Ticket changes for other rolls are ignored; only the cached roll refreshes the text,
			// with no previous ticket passed.
			if (m_rollTicket != null && m_rollTicket.IsSameRollAs(ticket))
			{
				UpdateRollInfo(ticket, null, m_QLinkProductionService.IsInProduction);
			}
		}

		void UpdateRollInfo(IRollTicket @new, IRollTicket old, bool isInProduction)
		{
			// A clone is stored, so later IsSameRollAs checks compare against this snapshot rather
			// than a shared object.
			m_rollTicket = @new.Clone();

			if (isInProduction)
			{
				textProduction.Text = UserMessages.PRODUCTION_OF_ROLL + " ";
				textRollID.Text = @new.RollID;
			}
			else
			{
				textProduction.Text = UserMessages.PRODUCTION;
				textRollID.Text = string.Empty;
			}
		}

		void nqWPFRollMapWindow_SourceInitialized(object sender, EventArgs e)
		{
			// Clearing WS_SYSMENU removes the system menu and caption buttons, leaving closing to
			// the code paths in this class.
			SourceInitialized -= nqWPFRollMapWindow_SourceInitialized;
			IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
			int currentStyle = GetWindowLong(hwnd, GWL_STYLE);
			SetWindowLong(hwnd, GWL_STYLE, currentStyle & ~WS_SYSMENU);
		}

		[DllImport("user32.dll")]
		static extern int GetWindowLong(IntPtr hwnd, int index);

		[DllImport("user32.dll")]
		static extern int SetWindowLong(IntPtr hwnd, int index, int value);

		private void defectControl__PropertyChanged(bool _sizeChanged)
		{
			// A change without a size change only triggers a new arrange; sizeChanged is set only
			// when the map reports a new size.
			if (_sizeChanged)
				sizeChanged = true;
			InvalidateArrange();
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			Size returnSize = base.ArrangeOverride(arrangeBounds);
			// The height is recomputed after the base arrange, so the map's ActualHeight and
			// ActualWidth are current.
			if (sizeChanged)
			{
				this.SetCalculatedHeight();
			}
			return returnSize;
		}

		private void SetCalculatedHeight()
		{
			// Full height is the map plus the rw_1 row, vertical frame border, caption, two
			// horizontal borders, the grid margins and 4 more pixels; for example a 300 map, 40
			// row, 27 of frame and caption, 4 per border and no margins give 300+40+27+8+4 = 379.
			double extraWindowHeight = System.Windows.SystemParameters.ResizeFrameVerticalBorderWidth +
				System.Windows.SystemParameters.WindowCaptionHeight;

			double borders = SystemParameters.ResizeFrameHorizontalBorderHeight;
			double setHeight = 0;
			if (!VisualMinimized)
			{
				setHeight = this.rollMap.ActualHeight + rw_1.ActualHeight + extraWindowHeight + (2 * borders) + this.MainGrid.Margin.Bottom + this.MainGrid.Margin.Top + 4;
			}
			else
			{
				// In iconized mode the map is scaled to fit the target box; for example a map 1000
				// wide and 320 high gives scales of 0.128 and 0.2.
				var widthScale = minimizedWindowIconWidth / rollMap.ActualWidth;
				var heightScale = minimizedWindowIconHeight / rollMap.ActualHeight;


				// The transform is replaced only when the vertical scale differs from the current
				// one, so a repeated arrange with the same size does not set the transform again.
				if (heightScale != this.rollMap.LayoutTransform.Value.M22)
				{
					// The identity transform is applied first so the new scale replaces the old
					// one rather than being stacked on it.
					rollMap.LayoutTransform = System.Windows.Media.Transform.Identity;
					rollMap.LayoutTransform = new System.Windows.Media.ScaleTransform(widthScale, heightScale);
					setHeight = minimizedWindowIconHeight;
					sizeChanged = false;
				}
				else
				{
					// With the scale already in place, the flag is cleared and the height is left
					// as it is.
					sizeChanged = false;
					this.InvalidateArrange();
					return;
				}
			}

			// Equal minimum, maximum and actual heights stop the user from resizing the window
			// vertically.
			this.MinHeight = setHeight;
			this.MaxHeight = setHeight;
			this.Height = setHeight;
		}

		public void VisualMinimize()
		{
			if (VisualMinimized) return;
			// A frozen map is unfrozen before it is iconized, so the small view follows the live
			// data.
			if (rollMap.IsFrozen) UnFreeze();
			// The flag must be set before SetCalculatedHeight so that the iconized branch is
			// taken.
			VisualMinimized = true;
			// Width, style and position are saved before they are overwritten, so VisualRestore
			// can put them back.
			windowWidth = Width;

			windowStyle = this.WindowStyle;

			ButtonGrid.Visibility = Visibility.Collapsed;
			buttonFullScale.Visibility = Visibility.Collapsed;
			SetCalculatedHeight();
			MinWidth = minimizedWindowIconWidth;
			MaxWidth = MinWidth;
			Width = MinWidth;
			WindowStyle = WindowStyle.None;

			lastTop = Top;
			lastLeft = Left;

			Left = minimizedWindowIconLeft;
			Top = minimizedWindowIconTop;
		}

		public void VisualRestore()
		{
			// The scale transform is removed before the height is recomputed, so the full height
			// is based on the unscaled map.
			if (!VisualMinimized) return;
			VisualMinimized = false;
			MinWidth = Width = MaxWidth = windowWidth;
			rollMap.LayoutTransform = System.Windows.Media.Transform.Identity;
			ButtonGrid.Visibility = Visibility.Visible;
			buttonFullScale.Visibility = Visibility.Visible;
			WindowStyle = windowStyle;
			SetCalculatedHeight();

			Top = lastTop;
			Left = lastLeft;
		}

		#endregion

		#region Exposed Properties, Methods

		public System.Windows.Media.Brush AcceptedDefectBrush
		{
			get { return this.rollMap.AcceptedDefectBrush; }
			set { this.rollMap.AcceptedDefectBrush = value; }
		}
		[DefaultValue(4)]
		public double AcceptedDefectHeight
		{
			get { return this.rollMap.AcceptedDefectHeight; }
			set { this.rollMap.AcceptedDefectHeight = value; }
		}

		/// <summary>
		/// The marker collection is the map's own instance, not a copy.
		/// </summary>
		public nqRollMapMarkerCollection Markers => rollMap.mMarkers;

		protected override void OnPreviewMouseDoubleClick(System.Windows.Input.MouseButtonEventArgs e)
		{
			base.OnPreviewMouseDoubleClick(e);
		}

		public double InnerMargin
		{
			get { return rollMap.InnerMargin; }
			set { this.rollMap.InnerMargin = value; }
		}
		public double Maximum
		{
			get { return rollMap.Maximum; }
			set { rollMap.Maximum = value; }
		}
		public double Minimum
		{
			get { return rollMap.Minimum; }
			set { rollMap.Minimum = value; }
		}
		public double Position
		{
			get { return rollMap.Position; }
			set { rollMap.Position = value; }
		}

		public int ActiveLanes
		{
			get { return rollMap.ActiveLanes; }
			set { rollMap.ActiveLanes = value; }
		}

		public IRollTicket ActiveRoll
		{
			get { return this.rollMap.ActiveRoll; }
			set { this.rollMap.ActiveRoll = value; }
		}

		public int ExtraTracks
		{
			get { return rollMap.ExtraTracks; }
			set { rollMap.ExtraTracks = value; }
		}

		public bool IsDraggingZoomEnabled
		{
			get { return rollMap.IsDraggingZoomEnabled; }
			set { rollMap.IsDraggingZoomEnabled = value; }
		}

		public bool IsDraggingUserWasteZoneEnabled
		{
			get { return rollMap.IsDraggingUserWasteZoneEnabled; }
			set { rollMap.IsDraggingUserWasteZoneEnabled = value; }
		}
		public bool IsDraggingUserIgnoreZoneEnabled
		{
			get { return rollMap.IsDraggingUserIgnoreZoneEnabled; }
			set { rollMap.IsDraggingUserIgnoreZoneEnabled = value; }
		}
		public bool IsDraggingLaneEnabled
		{
			get { return rollMap.IsDraggingLaneEnabled; }
			set { rollMap.IsDraggingLaneEnabled = value; }
		}
		public void NavigateToLastPosition(LaneError error)
		{
			// A null error is ignored; otherwise the defect is announced first and then shown on
			// the map.
			if (error != null)
			{
				DefectSelected(new SelectedDefect(error, true));
				rollMap.ShowAndReplaceSelectedDefectAndEventVisuals(error.Lane, error.DefectPosition);
			}
		}

		#endregion

		#region Methods

		public void Release()
		{
			// Marshalled to the UI thread because it raises Released and changes controls.
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(() => Release());
				return;
			}
			Released();
			rollMap.HideSelectedDefectAndEventVisuals();
			SetDefectNavigationEnabled(false);

		}

		public void OnProductionStateChanged(IProductionState state, IRollTicketInfo prev)
		{
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(() => OnProductionStateChanged(state, prev));
				return;
			}
			// Only the Production state counts; every other state id clears IsInProduction.
			this.IsInProduction = ProductionStateID.Production == state.Id;
		}

		private void btnZoomIn_Click(object sender, RoutedEventArgs e)
		{
			this.rollMap.ZoomIn();
		}
		private void btnZoomOut_Click(object sender, RoutedEventArgs e)
		{
			this.rollMap.ZoomOut();
		}
		private void btnZoom100_Click(object sender, RoutedEventArgs e)
		{
			// After resetting the zoom, the view is moved to the Maximum end of the map.
			this.rollMap.Zoom100();
			this.rollMap.NavigateViewToMaximum();
		}

		private void defectControl_DefectClicked(SelectedDefect selectedEntry)
		{
			// Clicks are dropped while iconized and for the press that restored the window.
			if (VisualMinimized || CurrentlyRestored) return;
			if (selectedEntry == null) return;

			this.DefectSelected(selectedEntry);
			OnRollMapEntrySelected(selectedEntry);
		}

		private void defectControl_ExtraTrackClicked(SelectedDefect eventEntry)
		{
			if (VisualMinimized || CurrentlyRestored) return;
			if (eventEntry == null) return;

			this.EventSelected(eventEntry);
			OnRollMapEntrySelected(eventEntry);
		}

		private void OnRollMapEntrySelected(SelectedDefect entry)
		{
			// The stored entry is the starting point for the previous, next and teach buttons.
			m_SelectedDefect = entry;
			SetDefectNavigationEnabled(true);

			// The position is cut to an integer for display; for example 12.7 shows as 12.
			this.SelectedRepeatID.Text = $"{(int)entry.DefectPosition}";
		}

		private void defectControl_LaneClicked(int selected, int unselected)
		{
			if (VisualMinimized || CurrentlyRestored) return;

			this.LaneSelected(selected, unselected);
		}



		private void defectControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// A press on the iconized map only restores it; the flag makes the click handlers skip
			// this same press.
			if (VisualMinimized)
			{
				VisualRestore();
				CurrentlyRestored = true;
				return;
			}
			CurrentlyRestored = false;
			// Any press on the full-size map freezes it and shows the zoom-to-100 button.
			this.rollMap.Freeze(true, false);
			this.btnZoom100.Visibility = System.Windows.Visibility.Visible;
		}

		private void defectControl_UserWasteZoneDefined(UserWasteZoneDefinitionEventArgs e)
		{
			this.UserWasteZoneDefined(e);
		}

		private void defectControl_UserWasteZoneChanged(UserWasteZoneDefinitionEventArgs e)
		{
			this.UserWasteZoneChanged(e);
		}

		private void btnFreeze_Click(object sender, RoutedEventArgs e)
		{
			// The button toggles, choosing its action from the map's current frozen state.
			if (this.rollMap.IsFrozen)
				UnFreeze();
			else
				Freeze();
		}

		private void UnFreeze()
		{
			this.rollMap.Freeze(false, true);
			FreezeClicked(true);
		}

		private void Freeze()
		{
			this.rollMap.Freeze(true, true);
			this.btnZoom100.Visibility = System.Windows.Visibility.Visible;
			FreezeClicked(false);
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			VisualMinimize();
		}

		void btnNul_Click(object sender, RoutedEventArgs e)
		{
			// When rolls must be named in advance, no next name is set, the current roll is a
			// production roll and the input includes a RollID group, the user is asked to name the
			// roll first and the dialog's action opens the rename; otherwise the reset goes ahead.
			if (string.IsNullOrEmpty(m_NextRollService.RollID) && m_QLinkConfig.PrenameRolls && m_rollTicket != null && m_rollTicket.IsProductionRoll && !OrderIDOnly)
			{
				new InteractionWindow(UserMessages.ROLL_WARN_ENTER_NAME_FIRST, () => RenameRoll()).ShowDialog();
			}
			else
			{
				ResetRoll();
			}
		}

		private void ResetRoll(bool askForConfirmation = true)
		{
			// A reset is refused while a QLink rewinder service is registered and synced.
			if (ServiceExtensions.Services.TryGet(ServiceType.QLink, out var qlinkService)
				&& qlinkService is IQLinkRewinder qlinkRewinder
				&& qlinkRewinder.IsSynced())
			{
				new InteractionWindow(UserMessages.ROLL_RESET_FORBIDDEN).ShowDialog();
				return;
			}

			var rollCounterService = ServiceExtensions.Services[ServiceType.RollCounter];
			// The handler runs on a thread pool thread with no state change requested, so the UI
			// thread is not blocked during a confirmation or reset.
			Task.Run(() => this.NullResetClicked(false, askForConfirmation));
		}

		/// <summary>
		/// True when no input group is named RollID, ignoring case; for example groups OrderID and
		/// ArticleID give true.
		/// </summary>
		bool OrderIDOnly => !m_QLinkConfig.InputGroupNames.Any(x => x.Equals("RollID", StringComparison.OrdinalIgnoreCase));

		void nqIDefectsPresenter.NotifyUpdate(DefectsData aDefectsData, NotifyAction aNotifyAction)
		{
			// Posted to the dispatcher without waiting, so the thread that sends the data does not
			// wait for the map to redraw.
			this.Dispatcher.InvokeAsync(() => { this.rollMap.NotifyUpdate(aDefectsData, aNotifyAction); });
		}

		void btnProductionState_Click(object sender, RoutedEventArgs e)
		{
			ChangeProductionState();
		}

		private void ChangeProductionState()
		{
			// The request is raised on the thread pool, off the UI thread.
			Task.Run(() => SystemProvider.Instance.RaiseRequestProductionStateChangeEvent(true));
		}

		private void ButtonRenameRoll_Click(object sender, RoutedEventArgs e)
		{
			RenameRoll();
		}

		private void RenameRoll()
		{
			var rollInfo = GetNextRollInfo();
			// The order screen flag is added only when the order may be changed.
			var flags = CanChangeOrder ? QLinkRollInfoSelectionFlags.ContinueProduction | QLinkRollInfoSelectionFlags.QLinkOrderScreen : QLinkRollInfoSelectionFlags.ContinueProduction;
			m_QLinkProductionService.RenameRoll(true, rollInfo, flags);
		}

		private IRollInfoInput GetNextRollInfo()
		{
			int rollNumber;

			// The roll number is parsed from the current RollID when possible, and falls back to
			// the ticket's RollNumber.
			if (m_NextRollService.TryParseRollInfoFromRollID(OrderService.CurrentRollTicket.RollID, out var parsedRollInfo))
			{
				rollNumber = parsedRollInfo.rollNumber;
			}
			else
			{
				rollNumber = OrderService.CurrentRollTicket.RollNumber;
			}

			// Outside production the proposed number is the next count, for example 7 rolls gives
			// 8; a no-order state leaves order and article empty.
			var orderData = new RollInfoInput(
				CanChangeOrder,
				OrderService.Current.IsNoOrder ? string.Empty : OrderService.Current.OrderID,
				OrderService.Current.IsNoOrder ? string.Empty : OrderService.Current.CurrentPosition.ArticleID,
				m_QLinkProductionService.IsInProduction ? rollNumber.ToString() : (OrderService.Current.CurrentPosition.CurrentRollCount + 1).ToString());

			// A prenamed next roll id replaces the proposed roll value while order and article are
			// kept.
			if (m_QLinkConfig.PrenameRolls && !string.IsNullOrEmpty(m_NextRollService.RollID))
			{
				orderData = new RollInfoInput(CanChangeOrder, orderData.OrderID, orderData.ArticleID, m_NextRollService.RollID);
			}

			return orderData;
		}

		/// <summary>
		/// Order changes are allowed outside production, or during production when configured.
		/// </summary>
		private bool CanChangeOrder => !m_QLinkProductionService.IsInProduction || m_QLinkConfig.AllowOrderSwitchOnRollRenaming;

		private void buttonFullScale_Click(object sender, RoutedEventArgs e)
		{
			this.rollMap.ToggleFullScale();
			// Toggling full scale also leaves frozen mode, so the rescaled map shows live data.
			if (this.rollMap.IsFrozen)
			{
				UnFreeze();
			}
		}

		private void ButtonPreviousDefect_Click(object sender, RoutedEventArgs e)
		{
			// When no earlier defect exists, the button is disabled until the next selection
			// enables it again.
			if (!this.rollMap.TryFindAndSelectPreviousDefect(m_SelectedDefect.DefectPosition, DefectSearchTypes.All))
			{
				ButtonPreviousDefect.IsEnabled = false;
			}
		}

		private void ButtonNextDefect_Click(object sender, RoutedEventArgs e)
		{
			if (!this.rollMap.TryFindAndSelectNextDefect(m_SelectedDefect.DefectPosition, DefectSearchTypes.All))
			{
				ButtonNextDefect.IsEnabled = false;
			}
		}

		private void ButtonTeachDefect_Click(object sender, RoutedEventArgs e)
		{
			// The stored defect is selected on the map before the teach event is raised for it.
			this.rollMap.SelectDefect(m_SelectedDefect);
			this.DefectTeach(m_SelectedDefect);
		}

		private void Window_Activated(object sender, EventArgs e)
		{
			// Checked on each activation, so a change to the teaching settings shows up the next
			// time the window is activated.
			ButtonTeachDefect.Visibility = nqZoneProcessing.Enabled && ZoneProcessingSettings.TeachingEnabled ? Visibility.Visible : Visibility.Collapsed;
		}
		private void btnSettings_Click(object sender, RoutedEventArgs e)
		{
			m_MVVMService.ShowDialog(m_SettingsWindowHandle);
		}

		// This is just a convenience method that can be called anywhere without having to write all the namespaces
		public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			// CallerMemberName fills in the calling property's name, and the empty starting
			// handler makes a null check unneeded.
			PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}

}

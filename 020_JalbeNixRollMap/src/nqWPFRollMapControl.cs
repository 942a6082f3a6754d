/*
 * Draws the roll map and turns mouse input into selections, zones, zoom and markers. NotifyUpdate
 * and the background worker's Refresh store the newest DefectsData and the live Position and
 * Maximum. The visible window is ViewStart and ViewLength; it comes from full scale, an explicit
 * zoom length or the default from the repeat width. ToPosition, ToX, RowTop and RowAt convert
 * between pixels and repeats or rows using that window. Drawing is done by the inner surface,
 * which calls Render on each invalidation, so every state change ends with InvalidateVisual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalbeNix.RollMap.UI.LaneState;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeSystem.Objects;
using IRollTicket = TubeContracts.QLink.IRollTicket;

namespace JalbeNix.RollMap
{
    /// <summary>
    /// The roll map drawing: repeats run from left to right, one row per lane and below them one
    /// row per feature track (ExtraTracks, named by TrackNames). It draws the defects, track
    /// events, lane and web waste, lanes switched off, markers, the selection and the live
    /// position of the DefectsData last handed to NotifyUpdate. While not frozen the view follows
    /// the live position; a background worker refreshes it every
    /// DefectsData.MinimumLiveUpdateIntervalInMilliseconds. The lane-state buttons of the roll
    /// (LanesStateView) stand at the left edge when advanced lane processing is on.
    /// </summary>
    public class nqWPFRollMapControl : UserControl, IHasSyncBackgroundWorker
    {
        /// <summary>
        /// Each lane row is 16 px high and each track row 12 px; these heights fix both drawing and
        /// hit-testing.
        /// </summary>
        private const double LaneHeight = 16.0;
        private const double TrackHeight = 12.0;
        private const double DefaultRepeatWidthInPixel = 4.0;
        /// <summary>
        /// No view ever shows fewer than 4 repeats, whether through zoom, drag-zoom or full scale.
        /// </summary>
        private const double MinimumViewLength = 4.0;
        /// <summary>
        /// A mouse-up within 4 px horizontally of the mouse-down counts as a click, and the same 4
        /// px is the hit radius around a defect.
        /// </summary>
        private const double ClickTolerancePixel = 4.0;

        /// <summary>
        /// Every event starts with an empty handler, so the control raises them without null
        /// checks.
        /// </summary>
        public event Action<bool> RollMapPropertyChanged = (b) => { };
        public event UserWasteZoneDefinitionEventHandler UserWasteZoneDefined = (e) => { };
        public event UserWasteZoneDefinitionEventHandler UserWasteZoneChanged = (e) => { };
        public event Action<SelectedDefect> DefectClicked = (d) => { };
        public event Action<SelectedDefect> EventClicked = (d) => { };
        public event LaneSelectionEventHandler LaneClicked = (s, u) => { };
        public event FreezeEventHandler FreezeChanged = (b) => { };

        /// <summary>
        /// Changes to the markers trigger a redraw through the handler wired in the constructor.
        /// </summary>
        public nqRollMapMarkerCollection mMarkers = new nqRollMapMarkerCollection();

        private readonly RollMapSurface m_Surface;
        private readonly LanesStateView m_LanesState;
        private readonly SyncBackgroundWorker m_Worker;
        private DefectsData m_Data;
        private int m_ActiveLanes = 1;
        private int m_ExtraTracks;
        private double m_ViewStart;
        /// <summary>
        /// A length of -1 means no explicit zoom, so ViewLength falls back to DefaultViewLength.
        /// </summary>
        private double m_ViewLength = -1;
        /// <summary>
        /// While set, full scale overrides both m_ViewStart and m_ViewLength with the whole
        /// Minimum..Maximum range.
        /// </summary>
        private bool m_FullScale;
        private SelectedDefect m_Selected;
        /// <summary>
        /// -1 means no lane is selected.
        /// </summary>
        private int m_SelectedLane = -1;
        /// <summary>
        /// Set on left-button down and cleared on up, so a mouse-up with no matching down is
        /// ignored.
        /// </summary>
        private Point? m_DragStart;

        public nqWPFRollMapControl()
        {
            m_Surface = new RollMapSurface(this);
            m_LanesState = new LanesStateView { Visibility = Visibility.Collapsed, LaneHeight = LaneHeight };
            var grid = new Grid();
            // The lane-state column takes its own width and the map surface fills the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(m_LanesState, 0);
            Grid.SetColumn(m_Surface, 1);
            grid.Children.Add(m_LanesState);
            grid.Children.Add(m_Surface);
            Content = grid;

            // The worker's tick posts Refresh to the UI thread, because Refresh changes view state
            // and invalidates the surface.
            m_Worker = new SyncBackgroundWorker(() => Dispatcher.InvokeAsync(Refresh), DefectsData.MinimumLiveUpdateIntervalInMilliseconds);
            mMarkers.CollectionChanged += (s, e) => m_Surface.InvalidateVisual();

            m_Surface.MouseLeftButtonDown += OnSurfaceMouseDown;
            m_Surface.MouseLeftButtonUp += OnSurfaceMouseUp;
            m_Surface.MouseRightButtonUp += OnSurfaceRightButtonUp;
        }

        #region Properties

        public Brush AcceptedDefectBrush { get; set; } = Brushes.Orange;
        public double AcceptedDefectHeight { get; set; } = 4;
        public Brush DefectBrush { get; set; } = Brushes.Red;
        public double InnerMargin { get; set; } = 2;
        public bool FlagMenuEnabled { get; set; }
        public bool IsDraggingZoomEnabled { get; set; }
        public bool IsDraggingUserWasteZoneEnabled { get; set; }
        public bool IsDraggingUserIgnoreZoneEnabled { get; set; }
        public bool IsDraggingLaneEnabled { get; set; }
        public bool IsFrozen { get; private set; }

        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double Position { get; set; }

        public int ActiveLanes
        {
            get { return m_ActiveLanes; }
            set
            {
                if (value == m_ActiveLanes)
                    return;
                m_ActiveLanes = value;
                // The lane count sets the surface height, so the layout is measured again.
                OnSizeChanged();
            }
        }

        public int ExtraTracks
        {
            get { return m_ExtraTracks; }
            set
            {
                if (value == m_ExtraTracks)
                    return;
                m_ExtraTracks = value;
                OnSizeChanged();
            }
        }

        public string[] TrackNames { get; set; } = new string[0];

        public IRollTicket ActiveRoll
        {
            get { return m_LanesState.CurrentRollTicket; }
            set { m_LanesState.CurrentRollTicket = value; }
        }

        private IRollMapSettings RollMapSettings => ServiceExtensions.Settings[SettingsType.RollMap] as IRollMapSettings;

        private double RepeatWidthInPixel
        {
            get
            {
                var settings = RollMapSettings;
                // A missing setting or a preferred width of 0 or less falls back to 4 px per
                // repeat.
                return settings != null && settings.UserPreferredRepeatWidthInScreenPixel > 0 ? settings.UserPreferredRepeatWidthInScreenPixel : DefaultRepeatWidthInPixel;
            }
        }

        /// <summary>Repeats shown at 100 %: the width of the map at the preferred repeat width.</summary>
        private double DefaultViewLength => Math.Max(MinimumViewLength, m_Surface.ActualWidth / RepeatWidthInPixel);

        /// <summary>
        /// For example, in full scale with Minimum 0 and Maximum 1000 the length is 1000. After
        /// ZoomIn it is the stored length; otherwise, on an 800 px surface with 4 px repeats, it is
        /// 200. Every branch gives at least 4, so ViewLength never divides by zero.
        /// </summary>
        private double ViewLength => m_FullScale ? Math.Max(MinimumViewLength, Maximum - Minimum) : (m_ViewLength > 0 ? m_ViewLength : DefaultViewLength);

        private double ViewStart => m_FullScale ? Minimum : m_ViewStart;

        #endregion

        #region Data

        public void NotifyUpdate(DefectsData aDefectsData, NotifyAction aNotifyAction)
        {
            // The data is stored whatever the action, so the worker's next Refresh reads it.
            m_Data = aDefectsData;
            switch (aNotifyAction)
            {
                case NotifyAction.UpdateMaximum:
                    // UpdateMaximum takes the data's value as is, even a smaller one, while
                    // NavigateToCurrent and Refresh only ever raise Maximum.
                    Maximum = aDefectsData.Maximum;
                    break;
                case NotifyAction.NavigateToCurrent:
                    Position = aDefectsData.Position;
                    Maximum = Math.Max(Maximum, aDefectsData.Maximum);
                    if (!IsFrozen)
                        NavigateViewToMaximum();
                    break;
                case NotifyAction.StopBackgroundWorker:
                    StopWorker();
                    break;
                case NotifyAction.StartBackgroundWorker:
                    StartWorker();
                    break;
                case NotifyAction.PauseBackgroundWorker:
                    PauseWorker();
                    break;
                case NotifyAction.ResumeBackgroundWorker:
                    ResumeWorker();
                    break;
            }
            m_Surface.InvalidateVisual();
        }

        /// <summary>Takes the live position and maximum from the data and redraws.</summary>
        private void Refresh()
        {
            // m_Data is read once, so the null check and the reads that follow use the same
            // object.
            var data = m_Data;
            if (data != null)
            {
                Position = data.Position;
                Maximum = Math.Max(Maximum, data.Maximum);
            }
            if (!IsFrozen)
                NavigateViewToMaximum();
            m_Surface.InvalidateVisual();
        }

        private void OnSizeChanged()
        {
            InvalidateMeasure();
            m_Surface.InvalidateMeasure();
            m_Surface.InvalidateVisual();
            // RollMapPropertyChanged is raised with true after a change of lanes or tracks.
            RollMapPropertyChanged(true);
        }

        #endregion

        #region IHasSyncBackgroundWorker

        SyncBackgroundWorker IHasSyncBackgroundWorker.backgroundWorker => m_Worker;

        public void StopWorker() => m_Worker.CancelAsync();

        public void StartWorker() => m_Worker.Start();

        public void PauseWorker() => m_Worker.Pause();

        public void ResumeWorker() => m_Worker.Resume();

        #endregion

        #region View

        public void Freeze(bool freeze, bool navigateToMaximum)
        {
            // The view moves to the maximum even when the frozen state does not change, and
            // FreezeChanged fires only on a real change.
            if (navigateToMaximum)
                NavigateViewToMaximum();
            if (freeze == IsFrozen)
                return;
            IsFrozen = freeze;
            FreezeChanged(freeze);
        }

        /// <summary>
        /// Halving the length shows half as many repeats, which doubles the pixels per repeat.
        /// </summary>
        public void ZoomIn() => Zoom(0.5);

        public void ZoomOut() => Zoom(2.0);

        /// <summary>Back to the preferred repeat width.</summary>
        public void Zoom100()
        {
            m_FullScale = false;
            m_ViewLength = -1;
            m_Surface.InvalidateVisual();
        }

        /// <summary>Zooms around the middle of the view.</summary>
        private void Zoom(double factor)
        {
            // For example, with a start of 100 and a length of 200 the middle is 200; zooming in
            // gives a length of 100 and a start of 150, and the middle stays put.
            var length = ViewLength;
            var middle = ViewStart + length / 2;
            m_FullScale = false;
            m_ViewLength = Math.Max(MinimumViewLength, length * factor);
            m_ViewStart = middle - m_ViewLength / 2;
            m_Surface.InvalidateVisual();
        }

        /// <summary>Moves the view so that it ends at the highest recorded repeat.</summary>
        public void NavigateViewToMaximum()
        {
            // For example, with Minimum 0, Maximum 1000 and a length of 200 the start is 800. With
            // Maximum 100 it would be -100, so it is clamped to 0.
            m_ViewStart = Math.Max(Minimum, Maximum - ViewLength);
            m_Surface.InvalidateVisual();
        }

        /// <summary>Switches between the whole roll and the zoomed view.</summary>
        public void ToggleFullScale()
        {
            m_FullScale = !m_FullScale;
            // On leaving full scale the zoomed view jumps back to the end of the recorded repeats.
            if (!m_FullScale)
                NavigateViewToMaximum();
            m_Surface.InvalidateVisual();
        }

        public void ChangeLanesStateControlVisibility(bool visible)
        {
            m_LanesState.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        #region Selection

        public void ShowAndReplaceSelectedDefectAndEventVisuals(int lane, double position)
        {
            m_Selected = new SelectedDefect(new LaneError(lane, position, default, 0), true);
            // The view is moved when the selection lies outside it.
            if (!m_FullScale && (position < ViewStart || position > ViewStart + ViewLength))
                m_ViewStart = position - ViewLength / 2;
            m_Surface.InvalidateVisual();
        }

        public void HideSelectedDefectAndEventVisuals()
        {
            m_Selected = null;
            m_Surface.InvalidateVisual();
        }

        public void SelectDefect(SelectedDefect defect)
        {
            // A null defect is ignored and the current selection stays.
            if (defect == null)
                return;
            ShowAndReplaceSelectedDefectAndEventVisuals(defect.Lane, defect.DefectPosition);
        }

        public bool TryFindAndSelectNextDefect(double position, DefectSearchTypes searchTypes) => TryFindAndSelect(position, searchTypes, true);

        public bool TryFindAndSelectPreviousDefect(double position, DefectSearchTypes searchTypes) => TryFindAndSelect(position, searchTypes, false);

        /// <summary>
        /// Selects the nearest defect (or track event) after (or before) position over all shown
        /// lanes and tracks, and reports it as clicked.
        /// </summary>
        private bool TryFindAndSelect(double position, DefectSearchTypes searchTypes, bool forward)
        {
            var data = m_Data;
            if (data == null)
                return false;

            LaneError found = null;
            bool foundIsDefect = true;
            // Only positions strictly after (or before) the given position count, so searching
            // again from a found defect moves on to the next one. On equal positions the first one
            // met is kept: lanes before later lanes, and defects before track events.
            void Consider(IEnumerable<nqListLaneError> lists, bool isDefect)
            {
                foreach (var error in lists.SelectMany(Snapshot))
                {
                    if (forward ? error.DefectPosition <= position : error.DefectPosition >= position)
                        continue;
                    if (found == null || (forward ? error.DefectPosition < found.DefectPosition : error.DefectPosition > found.DefectPosition))
                    {
                        found = error;
                        foundIsDefect = isDefect;
                    }
                }
            }

            // Only the first ActiveLanes lanes and ExtraTracks tracks are searched. For example,
            // searching forward from 50 with defects at 40, 50, 60 and 70 selects 60.
            if (searchTypes.HasFlag(DefectSearchTypes.Defects))
                Consider(data.Defects.Take(ActiveLanes), true);
            if (searchTypes.HasFlag(DefectSearchTypes.Events))
                Consider(data.TrackEvents.Take(ExtraTracks), false);
            if (found == null)
                return false;

            var selected = new SelectedDefect(found, foundIsDefect);
            ShowAndReplaceSelectedDefectAndEventVisuals(found.Lane, found.DefectPosition);
            if (foundIsDefect)
                DefectClicked(selected);
            else
                EventClicked(selected);
            return true;
        }

        /// <summary>
        /// A copy of the list without enumerating it: the recording thread may add to it meanwhile
        /// (a slot being added may still read null).
        /// </summary>
        private static T[] Snapshot<T>(List<T> list) where T : class
        {
            // The array copy is filtered because a slot may still be null.
            return list.ToArray().Where(x => x != null).ToArray();
        }

        #endregion

        #region Mouse

        /// <summary>
        /// For example, with a start of 100, a length of 200 and an 800 px width, x = 400 gives
        /// 200. The Max(1) avoids a division by zero before layout gives the surface a width.
        /// </summary>
        private double ToPosition(double x) => ViewStart + x / Math.Max(1, m_Surface.ActualWidth) * ViewLength;

        /// <summary>
        /// This is the inverse of ToPosition: position 200 maps back to 400 in the example above.
        /// </summary>
        private double ToX(double position) => (position - ViewStart) / ViewLength * m_Surface.ActualWidth;

        /// <summary>
        /// For example, with 3 lanes and a margin of 2, row 1 starts at 18, and row 4 (the second
        /// track) at 2 + 48 + 12 = 62.
        /// </summary>
        private double RowTop(int row) => InnerMargin + (row < ActiveLanes ? row * LaneHeight : ActiveLanes * LaneHeight + (row - ActiveLanes) * TrackHeight);

        /// <summary>The lane (0..ActiveLanes-1) or track row (ActiveLanes..) at y, or -1.</summary>
        private int RowAt(double y)
        {
            y -= InnerMargin;
            if (y < 0)
                return -1;
            if (y < ActiveLanes * LaneHeight)
                return (int)(y / LaneHeight);
            int track = (int)((y - ActiveLanes * LaneHeight) / TrackHeight);
            return track < ExtraTracks ? ActiveLanes + track : -1;
        }

        private void OnSurfaceMouseDown(object sender, MouseButtonEventArgs e)
        {
            m_DragStart = e.GetPosition(m_Surface);
            // Capturing the mouse makes the button-up arrive even when it is released outside the
            // surface.
            m_Surface.CaptureMouse();
        }

        private void OnSurfaceMouseUp(object sender, MouseButtonEventArgs e)
        {
            m_Surface.ReleaseMouseCapture();
            var start = m_DragStart;
            m_DragStart = null;
            if (start == null)
                return;
            var end = e.GetPosition(m_Surface);

            // Only the horizontal distance decides between drag and click, so a purely vertical
            // drag counts as a click.
            if (Math.Abs(end.X - start.Value.X) > ClickTolerancePixel)
            {
                OnDragged(start.Value, end);
                return;
            }
            OnClicked(end);
        }

        private void OnDragged(Point start, Point end)
        {
            // The range runs low to high, whichever way the mouse moved.
            double from = ToPosition(Math.Min(start.X, end.X)), to = ToPosition(Math.Max(start.X, end.X));
            if (IsDraggingUserWasteZoneEnabled || IsDraggingUserIgnoreZoneEnabled)
            {
                // Rows outside the map (-1) clamp to lane 0, and track rows clamp to the last
                // lane. For example, with 3 lanes, a drag from row 1 to row 5 gives lanes 1..2.
                int laneFrom = Math.Max(0, Math.Min(RowAt(start.Y), RowAt(end.Y)));
                int laneTo = Math.Min(ActiveLanes - 1, Math.Max(RowAt(start.Y), RowAt(end.Y)));
                // When both zone modes are on, the zone is a waste zone, because Ignore is true
                // only when waste dragging is off.
                UserWasteZoneDefined(new UserWasteZoneDefinitionEventArgs(new nqUserWasteZone(from, to, laneFrom, laneTo), !IsDraggingUserWasteZoneEnabled));
            }
            else if (IsDraggingZoomEnabled)
            {
                m_FullScale = false;
                m_ViewStart = from;
                // The dragged range becomes the view, but never shorter than 4 repeats.
                m_ViewLength = Math.Max(MinimumViewLength, to - from);
                m_Surface.InvalidateVisual();
            }
        }

        private void OnClicked(Point point)
        {
            int row = RowAt(point.Y);
            if (row < 0)
                return;
            // The 4 px tolerance is converted into repeats: with an 800 px width and a length of
            // 200 it is 1 repeat.
            double tolerance = ClickTolerancePixel / Math.Max(1, m_Surface.ActualWidth) * ViewLength;
            double position = ToPosition(point.X);
            var data = m_Data;
            bool isLane = row < ActiveLanes;
            var lists = data == null ? null : (isLane ? data.Defects : data.TrackEvents);
            int index = isLane ? row : row - ActiveLanes;

            // The index is checked against the list count, because a lane or track row may have no
            // list in the current data.
            if (lists != null && index < lists.Length)
            {
                // The defect or event nearest to the click within the tolerance wins.
                var hit = Snapshot(lists[index]).Where(x => Math.Abs(x.DefectPosition - position) <= tolerance)
                    .OrderBy(x => Math.Abs(x.DefectPosition - position)).FirstOrDefault();
                if (hit != null)
                {
                    var selected = new SelectedDefect(hit, isLane);
                    ShowAndReplaceSelectedDefectAndEventVisuals(hit.Lane, hit.DefectPosition);
                    if (isLane)
                        DefectClicked(selected);
                    else
                        EventClicked(selected);
                    return;
                }
            }

            // Only a lane click that hits no defect can toggle the lane selection. For example,
            // with lane 2 selected, clicking lane 2 again gives LaneClicked(-1, 2).
            if (isLane && IsDraggingLaneEnabled)
            {
                int unselected = m_SelectedLane;
                m_SelectedLane = row == m_SelectedLane ? -1 : row;
                LaneClicked(m_SelectedLane, unselected);
                m_Surface.InvalidateVisual();
            }
        }

        /// <summary>With the flag menu on, a right click offers a marker at the clicked repeat.</summary>
        private void OnSurfaceRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!FlagMenuEnabled)
                return;
            // The marker position is rounded to a whole repeat and captured when the menu opens.
            double position = Math.Round(ToPosition(e.GetPosition(m_Surface).X));
            var menu = new ContextMenu();
            var set = new MenuItem { Header = "Set marker" };
            set.Click += (s, a) => mMarkers.Add(position);
            var clear = new MenuItem { Header = "Remove markers", IsEnabled = mMarkers.Count > 0 };
            clear.Click += (s, a) => mMarkers.Clear();
            menu.Items.Add(set);
            menu.Items.Add(clear);
            menu.IsOpen = true;
            // Marking the event handled stops the right click from going on to other context
            // menus.
            e.Handled = true;
        }

        #endregion

        #region Drawing

        /// <summary>
        /// The drawing order sets the layering. Per lane come the selection highlight, lanes
        /// switched off, lane waste, defects and then a separator; then the tracks, the web-waste
        /// outline over all rows, markers, the selected-item frame, the live-position line and the
        /// frozen border.
        /// </summary>
        private void Render(DrawingContext dc, Size size)
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(size));
            double left = ViewStart, right = ViewStart + ViewLength;
            var data = m_Data;
            var wastePen = new Pen(Brushes.Black, 0.5);

            for (int lane = 0; lane < ActiveLanes; lane++)
            {
                double top = RowTop(lane);
                if (lane == m_SelectedLane)
                    dc.DrawRectangle(Brushes.LightBlue, null, new Rect(0, top, size.Width, LaneHeight));
                // Lanes the data does not cover are left empty.
                if (data != null && lane < data.Lanes)
                {
                    foreach (var off in Snapshot(data.LaneOffOn[lane]).Where(x => x.Stop >= left && x.Start <= right))
                        DrawRange(dc, Brushes.DarkGray, off.Start, Math.Min(off.Stop, Position), top, LaneHeight, size);
                    foreach (var waste in Snapshot(data.LaneWaste[lane]).Where(x => x.Stop >= left && x.Start <= right))
                        DrawRange(dc, Brushes.LightGray, waste.Start, waste.Stop, top, LaneHeight, size);
                    foreach (var error in Snapshot(data.Defects[lane]).Where(x => x.DefectPosition >= left && x.DefectPosition <= right))
                    {
                        // Accepted defects are drawn AcceptedDefectHeight high, and other defects
                        // 14 px; both are centred in the lane and one repeat wide.
                        double height = error.Accepted ? AcceptedDefectHeight : LaneHeight - 2;
                        DrawRange(dc, error.Accepted ? AcceptedDefectBrush : DefectBrush, error.DefectPosition, error.DefectPosition + 1, top + (LaneHeight - height) / 2, height, size);
                    }
                }
                dc.DrawLine(wastePen, new Point(0, top + LaneHeight), new Point(size.Width, top + LaneHeight));
            }

            for (int track = 0; track < ExtraTracks; track++)
            {
                double top = RowTop(ActiveLanes + track);
                // Only tracks that have a name get a label.
                if (track < TrackNames.Length)
                    dc.DrawText(new FormattedText(TrackNames[track], System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), TrackHeight - 2, Brushes.Gray, 1.0), new Point(0, top));
                if (data != null && track < data.TrackEvents.Length)
                    foreach (var error in Snapshot(data.TrackEvents[track]).Where(x => x.DefectPosition >= left && x.DefectPosition <= right))
                        DrawRange(dc, Brushes.Purple, error.DefectPosition, error.DefectPosition + 1, top + 1, TrackHeight - 2, size);
            }

            // With 3 lanes and 2 tracks this is 48 + 24 = 72 px, the height for web waste and
            // marker lines.
            double allRows = RowTop(ActiveLanes + ExtraTracks) - InnerMargin;
            if (data != null)
                foreach (var waste in Snapshot(data.WebWaste).Where(x => x.Stop >= left && x.Start <= right))
                    DrawRange(dc, null, waste.Start, waste.Stop, InnerMargin, allRows, size, new Pen(Brushes.Gray, 1));

            var markerPen = new Pen(Brushes.Blue, 1);
            foreach (var marker in mMarkers.ToArray().Where(x => x >= left && x <= right))
                dc.DrawLine(markerPen, new Point(ToX(marker), InnerMargin), new Point(ToX(marker), InnerMargin + allRows));

            var selected = m_Selected;
            if (selected != null && selected.DefectPosition >= left && selected.DefectPosition <= right)
            {
                double x = ToX(selected.DefectPosition);
                // The frame reaches 3 px past the item on each side and is at least 6 px wide.
                dc.DrawRectangle(null, new Pen(Brushes.Black, 2), new Rect(x - 3, RowTop(selected.Lane), Math.Max(6, ToX(selected.DefectPosition + 1) - x + 6), LaneHeight));
            }

            if (Position >= left && Position <= right)
                dc.DrawLine(new Pen(Brushes.Green, 1), new Point(ToX(Position), 0), new Point(ToX(Position), size.Height));
            if (IsFrozen)
                dc.DrawRectangle(null, new Pen(Brushes.DodgerBlue, 2), new Rect(size));
        }

        private void DrawRange(DrawingContext dc, Brush brush, double from, double to, double top, double height, Size size, Pen pen = null)
        {
            // Ranges are clipped to the surface and drawn at least 1 px wide, so a single repeat
            // stays visible when zoomed out.
            double x1 = Math.Max(0, ToX(from)), x2 = Math.Min(size.Width, ToX(to));
            dc.DrawRectangle(brush, pen, new Rect(x1, top, Math.Max(1, x2 - x1), height));
        }

        /// <summary>The drawing area; its height follows the lanes and tracks.</summary>
        private class RollMapSurface : FrameworkElement
        {
            private readonly nqWPFRollMapControl m_Owner;

            public RollMapSurface(nqWPFRollMapControl owner)
            {
                m_Owner = owner;
                ClipToBounds = true;
            }

            protected override Size MeasureOverride(Size availableSize)
            {
                // An infinite width is measured as 0. For example, with 3 lanes, 2 tracks and a
                // margin of 2, the height is 74 + 2 = 76 px.
                double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
                return new Size(width, m_Owner.RowTop(m_Owner.ActiveLanes + m_Owner.ExtraTracks) + m_Owner.InnerMargin);
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                // Every InvalidateVisual on the surface ends here, drawing the whole map again
                // from the owner's state.
                m_Owner.Render(drawingContext, new Size(ActualWidth, ActualHeight));
            }
        }

        #endregion
    }
}

/*
 * Implements a WPF panel where the user picks counters from a tree, lists the chosen readers in a
 * grid and plots the grid's selected rows on a canvas. Each curve is drawn as a polyline with a
 * half-transparent average line. The view model builds the tree from the settings' MeasureInfos
 * plus four processor-time items, and turns tree toggles into readers obtained from the service.
 * The view redraws whenever the service's ReadersUpdated reaches it through the view model. Grid
 * selection fills m_selectedReaders, optionally replacing all but the last reader of each unit
 * with accumulation readers. On unload the grid order is written back to the settings as
 * VisibleIndex, which BuildTree uses to restore the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AuxiliaryFunctions;
using AuxiliaryFunctions.Extensions;

namespace PerformanceMonitoring
{
    public partial class PerformanceMonitoringView : UserControl
    {
        /// <summary>
        /// DataContext is set before InitializeComponent so bindings resolve against the view
        /// model. The m_context initializer has already run BuildTree, replacing the static
        /// AvailableReaders tree.
        /// </summary>
        public PerformanceMonitoringView()
        {
            DataContext = m_context;
            this.InitializeComponent();
            m_context.ReadersUpdated += OnReadersUpdated;
        }

        #region Private functions

        private void ClearMeasures()
        {
            canGraph.Children.Clear();
        }

        /// <summary>
        /// Min and max are shared by all selected readers of the same unit. The average line uses
        /// the same color at alpha 128 of 255. Color is a struct, so changing A leaves GraphColor
        /// untouched.
        /// </summary>
        private void DrawMeasure(IMeasureReader reader)
        {
            var measures = reader.History;
            var maxLength = reader.MaxHistoryLength;

            var brushColor = new SolidColorBrush(reader.GraphColor);
            var color = reader.GraphColor;
            color.A = 128;
            var brushAvgColor = new SolidColorBrush(color);

            // Fewer than two samples cannot form a line.
            if (measures.Length < 2)
                return;

            double width = canGraph.ActualWidth;
            double height = canGraph.ActualHeight;

            // For example, two selected readers in % with minima 5 and 20 and maxima 60 and 90 are
            // both drawn over the range 5..90, so their curves can be compared directly.
            var minVal = GetMin(reader.Unit);
            var maxVal = GetMax(reader.Unit);
            var range = maxVal - minVal;

            int len = reader.MaxHistoryLength;

            // Guards the divisions below: a zero range occurs when every selected reader of this
            // unit has equal min and max.
            if (range == 0 || len == 0)
                return;

            // Measures are scaled to fit vertically in the canvas
            var vertScale = height / range;

            // Measures are scaled to fit horizontally in the canvas
            var horzScale = width / (len - 1);

            var lines = new Polyline();

            // addX right-aligns a short history. With MaxHistoryLength 100 and 40 samples, addX is
            // 60, so sample 0 sits at 60*horzScale and sample 39 at 99*horzScale, the right edge.
            int addX = maxLength - measures.Length;

            for (int i = measures.Length - 1; i >= 0; i--)
            {
                // Canvas y grows downward, so minVal maps to the bottom and maxVal to the top. For
                // example, with height 200 and range 0..100, a value of 25 gives y = 200 - 25*2 =
                // 150.
                var pt = new System.Windows.Point(horzScale * (i + addX), height - (measures.ElementAt(i) - minVal) * vertScale);
                lines.Points.Add(pt);
            }

            lines.Stroke = brushColor;
            lines.StrokeThickness = 1;

            var avgLine = new Line();
            avgLine.X1 = 0;
            avgLine.X2 = canGraph.ActualWidth;
            avgLine.Y1 = avgLine.Y2 = height - (reader.AvgValue - minVal) * vertScale;
            avgLine.Stroke = brushAvgColor;
            avgLine.StrokeThickness = 1;

            canGraph.Children.Add(lines);
            canGraph.Children.Add(avgLine);
        }

        /// <summary>
        /// Draws from m_selectedReaders, which only OnReaderSelected rebuilds, so a service update
        /// redraws the current selection with fresh data.
        /// </summary>
        private void OnReadersUpdated()
        {
            ClearMeasures();

            // Draw all counters
            foreach (var measure in m_selectedReaders)
            {
                DrawMeasure(measure);
            }
        }

        /// <summary>
        /// Min value of all counters with same unit
        /// </summary>
        private double GetMin(string unit)
        {
            // Never empty here, because DrawMeasure passes the unit of a reader that is itself in
            // m_selectedReaders.
            return m_selectedReaders.Where(r => r.Unit == unit).Min(x => x.MinValue);
        }

        /// <summary>
        /// Max value of all counters with same unit
        /// </summary>
        private double GetMax(string unit)
        {
            return m_selectedReaders.Where(r => r.Unit == unit).Max(x => x.MaxValue);
        }

        /// <summary>
        /// Reruns the selection logic so the plotted list switches modes at once. The null
        /// arguments are unused by OnReaderSelected.
        /// </summary>
        private void CbxAccumulated_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            m_accumulate = cbxAccumulated.IsChecked.Value;
            OnReaderSelected(null, null);
        }

        /// <summary>
        /// Rebuilds only m_selectedReaders. The canvas changes on the next ReadersUpdated.
        /// </summary>
        private void OnReaderSelected(object sender, SelectionChangedEventArgs e)
        {
            // Fill the list with all the selected counters
            m_selectedReaders.Clear();

            // For selected readers A, B and C of one unit in grid order, the list becomes an
            // accumulation of A, B and C, then one of B and C, then C itself.
            if (m_accumulate)
            {
                // Accumulate counters with same unit; 
                // the last one is plotted as it is

                List<IMeasureReader> tmp = new List<IMeasureReader>();

                foreach (var item in grdReaders.SelectedItems)
                {
                    tmp.Add(item as IMeasureReader);
                }

                var units = tmp.DistinctBy(r => r.Unit).Select(x => x.Unit);
                foreach (var unit in units)
                {
                    // Ordering by grid position, not selection order, makes each accumulation
                    // chain follow the rows as displayed.
                    var readers = tmp.Where(x => x.Unit == unit)
                                      .OrderBy(x => grdReaders.Items.IndexOf(x))
                                      .ToArray();

                    for (int i = 0; i < readers.Length; i++)
                    {
                        if (i == readers.Length - 1)
                        {
                            m_selectedReaders.Add(readers[i]);
                        }
                        else
                        {
                            // Create new accumulate counter
                            var rsub = new AccumulationMeasureReader(readers.Skip(i).Take(readers.Length - i).ToArray());
                            m_selectedReaders.Add(rsub);
                        }
                    }
                }
            }
            else
            {
                // Just plot the selected counters

                foreach (var item in grdReaders.SelectedItems)
                {
                    m_selectedReaders.Add(item as IMeasureReader);
                }
            }
        }

        /// <summary>
        /// Items that are already selected are ignored, since Toggle would otherwise remove them.
        /// The new reader is inserted at the grid's selected index, or appended when no row is
        /// selected (index -1). The tree item's ToString gives its DisplayName.
        /// </summary>
        private void Add_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var item = trvAvailableReaders.SelectedItem as MeasureItem;
            if (item == null || item.Selected)
                return;

            m_context.Toggle(grdReaders.SelectedIndex, trvAvailableReaders.SelectedItem.ToString());
        }

        private void Remove_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Copy to avoid deleting items of a list during iteration of it
            // Grid items are turned into name strings before Toggle runs, because removing from
            // Readers changes SelectedItems during the loop.
            var tmp = new List<string>();
            foreach (var item in grdReaders.SelectedItems)
            {
                var s = item.ToString();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    tmp.Add(s);
                }
            }

            // For a selected tree item, Toggle deselects it and removes its reader. The index
            // argument does not matter on removal.
            foreach (var s in tmp)
            {
                m_context.Toggle(grdReaders.SelectedIndex, s);
            }
        }

        private void Up_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Sorting is cleared first so the grid's row order matches Readers before any index is
            // used.
            ClearSort(grdReaders);

            if (grdReaders.SelectedIndex <= 0)
                return;

            var index = grdReaders.SelectedIndex;
            // Passing false for up moves the reader to idx - 1, toward the top. The row is then
            // reselected, so repeated clicks keep moving it.
            m_context.MoveReader(grdReaders.SelectedIndex, false);
            grdReaders.SelectedIndex = index - 1;
        }

        private void Down_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ClearSort(grdReaders);

            // The last row cannot move further down.
            if (grdReaders.SelectedIndex == grdReaders.Items.Count - 1)
                return;

            var index = grdReaders.SelectedIndex;
            // Passing true moves the reader to idx + 1.
            m_context.MoveReader(grdReaders.SelectedIndex, true);
            grdReaders.SelectedIndex = index + 1;
        }

        /// <summary>
        /// Clears both the sort applied to the default collection view and the column arrows, so
        /// the grid shows Readers in their stored order.
        /// </summary>
        public static void ClearSort(DataGrid grid)
        {
            // Remove sorting from the view of the items
            var dataView = System.Windows.Data.CollectionViewSource.GetDefaultView(grid.ItemsSource);
            if (dataView != null)
                dataView.SortDescriptions.Clear();

            // Remove sorting indicators from UI
            foreach (var col in grid.Columns)
            {
                col.SortDirection = null;
            }
        }

        /// <summary>
        /// Persists the grid order so the next BuildTree can restore it.
        /// </summary>
        private void UserControl_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            m_context.StoreIndices();
        }

        #endregion

        #region Private variables

        List<IMeasureReader> m_selectedReaders = new List<IMeasureReader>();
        /// <summary>
        /// Starts true, so accumulation is active until the checkbox handler sets it.
        /// </summary>
        bool m_accumulate = true;
        PerformanceMonitoringViewModel m_context = new PerformanceMonitoringViewModel();

        #endregion
    }

    public class PerformanceMonitoringViewModel : INotifyPropertyChanged
    {
        #region Public variables

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// Being observable, Readers updates the grid directly on Add, Insert and RemoveAt.
        /// </summary>
        public ObservableCollection<IMeasureReader> Readers {
            get;
            set;
        } = new ObservableCollection<IMeasureReader>();

        /// <summary>
        /// Static, so it is shared by all view models. Each construction replaces it.
        /// </summary>
        public static MeasureItem AvailableReaders { get; set; }

        public event Action ReadersUpdated = delegate { };

        #endregion

        #region Public functions

        public PerformanceMonitoringViewModel()
        {
            // A weak handler keeps the service from holding this view model, and with it the view,
            // alive. The string must match the service's event name.
            System.Windows.WeakEventManager<PerformanceMonitoringService, EventArgs>.AddHandler(Service, "ReadersUpdated", OnEvent);
            BuildTree();
        }

        public void BuildTree()
        {
            // Add all counters to allLiveCounters
            var allLiveCounters = new List<MeasureInfo>(Settings.MeasureInfos);

            AvailableReaders = new MeasureItem(new MeasureInfo { Name = ALL_COUNTERS }, selectable: false);

            AddChildren(AvailableReaders, allLiveCounters);

            // Add rest of live counters as independent items
            foreach (var counterInfo in allLiveCounters)
            {
                AvailableReaders.Items.Add(
                    new MeasureItem(counterInfo));
            }

            AddSystemReaders();

            // Appends readers in ascending VisibleIndex. A negative index means the counter was
            // not shown.
            foreach (var item in Settings.MeasureInfos.Where(x => x.VisibleIndex >= 0).OrderBy(x => x.VisibleIndex))
            {
                Toggle(-1, item.Name);
            }
        }

        private void AddSystemReaders()
        {
            var current = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

            AvailableReaders.Items.Add(
                new MeasureItem(
                    new MeasureInfo
                    {
                        Name = "% Processor Time",
                        Help = "% Processor Time (_Total)",
                        Scaling = 1,
                        Type = MeasureType.AverageCount,
                        Unit = "%",
                        Color = System.Drawing.Color.Black
                    },
                    category: "Processor",
                    instance: "_Total",
                    displayName: "Cpu Usage Total (%)"));

            AvailableReaders.Items.Add(
                new MeasureItem(
                    new MeasureInfo
                    {
                        Name = "% Processor Time",
                        Help = "% Processor Time (" + current + ")",
                        Scaling = 1.0 / Environment.ProcessorCount,
                        Type = MeasureType.AverageCount,
                        Unit = "%",
                        Color = System.Drawing.Color.DarkGray
                    },
                    category: "Process",
                    instance: current,
                    displayName: "Cpu Usage " + current + " (%)"));

            AvailableReaders.Items.Add(
                new MeasureItem(
                    new MeasureInfo
                    {
                        Name = "% User Time",
                        Help = "% User Time (" + current + ")",
                        Scaling = 1.0 / Environment.ProcessorCount,
                        Type = MeasureType.AverageCount,
                        Unit = "%",
                        Color = System.Drawing.Color.LightGreen
                    },
                    category: "Process",
                    instance: current,
                    displayName: "User Time " + current + " (%)"));

            AvailableReaders.Items.Add(
                new MeasureItem(
                    new MeasureInfo
                    {
                        Name = "% Privileged Time",
                        Help = "% Privileged Time (" + current + ")",
                        Scaling = 1.0 / Environment.ProcessorCount,
                        Type = MeasureType.AverageCount,
                        Unit = "%",
                        Color = System.Drawing.Color.OrangeRed
                    },
                    category: "Process",
                    instance: current,
                    displayName: "Kernel Time " + current + " (%)"));
        }

        /// <summary>
        /// Iterating backwards lets RemoveAt(i) run without shifting entries not yet visited.
        /// Children therefore end up in reverse list order. Because placed entries are removed,
        /// each entry appears once at most. The recursion runs only after a whole level is
        /// collected. Under the root, entries with a blank Parent match; elsewhere an entry matches
        /// when its Parent equals the node's name.
        /// </summary>
        public void AddChildren(MeasureItem root, List<MeasureInfo> list)
        {
            var newChildren = new List<MeasureItem>();
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if ((root.Name == ALL_COUNTERS &&
                     string.IsNullOrWhiteSpace(list[i].Parent)) ||
                     root.MeasureInfo.Name == list[i].Parent)
                {
                    var newItem = new MeasureItem(list[i]);
                    newChildren.Add(newItem);
                    root.Items.Add(newItem);
                    list.RemoveAt(i);
                }
            }

            foreach (var child in newChildren)
            {
                AddChildren(child, list);
            }
        }

        /// <summary>
        /// A depth-first search that skips root itself. The first match wins when display names
        /// repeat, and null is returned if nothing matches.
        /// </summary>
        public MeasureItem Get(MeasureItem root, string displayName)
        {
            foreach (var child in root.Items)
            {
                if (child.DisplayName == displayName)
                {
                    return child;
                }
                var r = Get(child, displayName);
                if (r != null)
                {
                    return r;
                }
            }
            return null;
        }

        public void Toggle(int idx, string displayName)
        {
            var item = Get(AvailableReaders, displayName);
            if (item == null)
                return;

            // Non-selectable items, such as the root, are never turned into readers.
            if (!item.Selectable)
                return;

            item.Selected = !item.Selected;

            if (item.Selected)
            {
                var reader = Service.GetMeasureReader(item);
                // An out-of-range idx appends. For example, idx 5 with 3 readers adds the reader
                // at position 3.
                if (idx < 0 || idx > Readers.Count - 1)
                {
                    Readers.Add(reader);
                }
                else
                {
                    Readers.Insert(idx, reader);
                }
            }
            else
            {
                // Only the first reader with a matching DisplayName is removed.
                for (int i = 0; i < Readers.Count; i++)
                {
                    if (Readers[i].DisplayName == displayName)
                    {
                        Readers.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        public void MoveReader(int idx, bool up)
        {
            int newIdx = up ? idx + 1 : idx - 1;

            // Both the source and target must lie inside Readers. Otherwise the call does nothing:
            // for example, moving idx 0 with up false gives -1 and is skipped.
            if (idx < 0 || idx > Readers.Count - 1 || newIdx < 0 || newIdx > Readers.Count - 1)
                return;

            var reader = Readers[idx];
            Readers.RemoveAt(idx);
            Readers.Insert(newIdx, reader);
        }

        public void StoreIndices()
        {
            // First reset all indices
            foreach (var item in Settings.MeasureInfos)
            {
                // Resetting first keeps readers removed from the grid from holding their old
                // positions.
                item.VisibleIndex = -1;
            }

            for (int i = 0; i < Readers.Count; i++)
            {
                // The lookup uses Name, not DisplayName. Readers with no settings entry, such as
                // the processor-time items, are skipped when it returns null.
                var measureInfo = Settings.GetMeasureInfo(Readers[i].Name);
                if (measureInfo != null)
                {
                    measureInfo.VisibleIndex = i;
                }
            }
        }

        private void OnEvent(object source, EventArgs e)
        {
            // Forwards the service event to the view's parameterless Action.
            ReadersUpdated();
        }

        #endregion

        #region Private variables

        /// <summary>
        /// The root's name. AddChildren uses it to attach entries that have no Parent.
        /// </summary>
        const string ALL_COUNTERS = "All Counters";

        private PerformanceMonitoringService Service
        {
            // Looked up from the registry on every access, so no instance is cached here.
            get => JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.PerformanceMonitoringService] as PerformanceMonitoringService;
        }

        private PerformanceMonitoringSettings Settings
        {
            get => JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.PerformanceMonitoringSettings] as PerformanceMonitoringSettings;
        }

        #endregion
    }

    /// <summary>
    /// A tree node wrapping one MeasureInfo. Category and InstanceName are filled only for the
    /// processor-time items.
    /// </summary>
    public class MeasureItem : INotifyPropertyChanged
    {
        #region Public variables

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public ObservableCollection<MeasureItem> Items { get; set; }

        public MeasureInfo MeasureInfo { get; set; }
        public string Name { get { return MeasureInfo.Name; } }
        public bool Selectable { get; private set; }
        public string Category { get; private set; }
        public string InstanceName { get; private set; }
        /// <summary>
        /// Falls back to Name. Get, Toggle and ToString all rely on this value.
        /// </summary>
        public string DisplayName { get { return m_displayName ?? Name; } }

        #endregion

        #region Public functions

        public MeasureItem(MeasureInfo info, bool selectable = true, string category = null, string instance = null, string displayName = null)
        {
            MeasureInfo = info;
            Items = new ObservableCollection<MeasureItem>();
            Selectable = selectable;
            Category = category;
            InstanceName = instance;
            m_displayName = displayName;
        }

        public bool Selected
        {
            // ANDing with Selectable makes a non-selectable item always read false. The setter
            // notifies even when the value is unchanged.
            get { return m_selected && Selectable; }
            set
            {
                m_selected = value;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }

        public override string ToString()
        {
            // Add_Click relies on this to pass the display name to Toggle.
            return DisplayName;
        }

        #endregion

        #region Private variables

        bool m_selected;
        string m_displayName;

        #endregion
    }
}

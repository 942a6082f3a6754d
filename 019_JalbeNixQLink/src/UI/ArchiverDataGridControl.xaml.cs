/*
 * Wraps the DataGrid named QueueRolls that shows roll tickets, copies its selection into the
 * SelectedItem dependency property and then re-raises its SelectionChanged event. Grouping by the
 * OrderID property is applied to the default collection view of the grid's items source in three
 * cases: when GroupingEnabled turns true, when the DataContext becomes a WatchingDirectoryQueue
 * while grouping is on, and when RefreshItemsSource runs with grouping on. Turning grouping off
 * clears every group description on that view. Grouping calls do nothing until the grid has an
 * items source whose default view is a CollectionView. The selected tickets can be handed to the
 * roll service to sign or export, and a command starts Explorer at a ticket's file or directory.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TubeContracts.QLink;
using TubeWpfControls.Commands;
using static AuxiliaryFunctions.Enums;
using TubeContracts.Configuration;
using NLog;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TubeSystem.Workflow.DirectoryQueues;
using AuxiliaryFunctions.IO;
using TubeWpfControls;
using JalbeNix.ServiceRegistry;
using TubeContracts.Infrastructure;

namespace JalbeNix.QLink.UI
{
    /// <summary>
    /// Interaction logic for ArchiverDataGridControl.xaml
    /// </summary>
    public partial class ArchiverDataGridControl : NotifyingUserControl
    {
        /// <summary>
        /// Used only to record failures when starting Explorer.
        /// </summary>
        static NLog.Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Defaults to false, and every change goes through GroupingEnabledChangedCallback.
        /// </summary>
        public static readonly DependencyProperty GroupingEnabledProperty =
           DependencyProperty.Register("GroupingEnabled", typeof(bool), typeof(ArchiverDataGridControl),
               new PropertyMetadata(false, GroupingEnabledChangedCallback));

        /// <summary>
        /// Written from the grid's selection handler. It has no change callback, so setting it from
        /// outside does not change what the grid selects.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            "SelectedItem", typeof(object), typeof(ArchiverDataGridControl),
            new PropertyMetadata(null));

        public static readonly DependencyProperty ShowContextMenuProperty = DependencyProperty.Register(
            "ShowContextMenu", typeof(bool), typeof(ArchiverDataGridControl),
            new PropertyMetadata(false /* default value */));

        /// <summary>
        /// Raised after SelectedItem has been updated, with the grid's own sender and event args.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>
        /// Set once in the constructor; it runs OpenContainingFolder with the command parameter.
        /// </summary>
        public RelayCommand<DirectoryToOpen> CommandOpenContainingFolder
        {
            get;
            private set;
        }

        public bool GroupingEnabled
        {
            get
            {
                return (bool)GetValue(GroupingEnabledProperty);
            }
            set
            {
                SetValue(GroupingEnabledProperty, value);
            }
        }

        public object SelectedItem
        {
            get
            {
                return GetValue(SelectedItemProperty);
            }
            set
            {
                SetValue(SelectedItemProperty, value);
            }
        }

        public bool ShowContextMenu
        {
            get
            {
                return (bool)GetValue(ShowContextMenuProperty);
            }
            set
            {
                SetValue(ShowContextMenuProperty, value);
            }
        }

        /// <summary>
        /// The grid handler can only be attached after InitializeComponent, because the named
        /// element QueueRolls is assigned there.
        /// </summary>
        public ArchiverDataGridControl()
        {
            CommandOpenContainingFolder = new RelayCommand<DirectoryToOpen>((p) => OpenContainingFolder(p));

            InitializeComponent();

            QueueRolls.SelectionChanged += QueueItemsDataGrid_SelectionChanged;

            this.DataContextChanged += new DependencyPropertyChangedEventHandler(ArchiverDataGridControl_DataContextChanged);
        }

        #region community management

        /// <summary>
        /// Passes every ticket selected in the grid, together with usage, to the roll service. If
        /// the registry entry is not an IQLinkRollService, nothing happens.
        /// </summary>
        private void SignRoll(IRollTicket currentRoll, RollTicketUsage usage)
        {
            var rollService = ServiceExtensions.Services[ServiceType.QLinkRollService] as IQLinkRollService;

            if (rollService != null)
            {
                rollService.Sign(SelectedRollTickets, usage);
            }
        }

        /// <summary>
        /// Copies the selection into an array so later selection changes cannot alter what a
        /// service is given. Cast throws if a selected item is not an IRollTicket.
        /// </summary>
        private IEnumerable<IRollTicket> SelectedRollTickets
        {
            get
            {
                return QueueRolls.SelectedItems.Cast<IRollTicket>().ToArray();
            }
        }

        /// <summary>
        /// True when the grid has at least one selected row.
        /// </summary>
        private bool IsItemSelected
        {
            get
            {
                return (QueueRolls.SelectedItem != null);
            }
        }

        private void ExportRolls()
        {
            if (ServiceExtensions.Services[ServiceType.QLinkRollService] is IQLinkRollService rollService)
            {
                rollService.Export(SelectedRollTickets, true);
            }
        }

        /// <summary>
        /// Requires a grid selection and a SelectedItem that is an IRollTicket. Arguments start
        /// with "/e, ". For Ticket the code appends a quoted /select of DeserializedFrom joined
        /// with FileNameWithoutExt plus ".item", so C:\q and r1 give /e, /select, "C:\q\r1.item".
        /// For Database it appends AbsoluteDirectory without quotes. Any other value leaves only
        /// "/e, ". A failure to start the process is logged and not rethrown.
        /// </summary>
        private void OpenContainingFolder(DirectoryToOpen directoryToOpen)
        {
            if (IsItemSelected)
            {
                if (SelectedItem is IRollTicket ticket)
                {
                    try
                    {
                        System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "explorer.exe"
                        };

                        System.Text.StringBuilder arguments = new System.Text.StringBuilder();
                        arguments.Append("/e, ");

                        switch (directoryToOpen)
                        {
                            case DirectoryToOpen.Ticket:
                                {
                                    arguments.Append("/select, \"");
                                    arguments.Append(System.IO.Path.Combine(ticket.DeserializedFrom, ticket.FileNameWithoutExt + ".item"));
                                    arguments.Append("\"");
                                }
                                break;
                            case DirectoryToOpen.Database:
                                {
                                    arguments.Append(ticket.AbsoluteDirectory);
                                }
                                break;
                        }

                        start.Arguments = arguments.ToString();

                        Process.Start(start);
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex, "Could not open explorer for roll '{0}'", ticket);
                    }
                }
            }
        }

        #endregion community management

        /// <summary>
        /// Clearing first removes every other group description, so only OrderID grouping remains
        /// afterwards. The view is then refreshed so the new grouping shows at once.
        /// </summary>
        private void ArchiverDataGridControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is WatchingDirectoryQueue && this.GroupingEnabled)
            {
                UnGroup();
                Group("OrderID");

                if (QueueRolls.ItemsSource != null)
                {
                    ICollectionView view = CollectionViewSource.GetDefaultView(QueueRolls.ItemsSource);
                    view.Refresh();
                }
            }
        }

        /// <summary>
        /// Static because it is the metadata callback. True adds OrderID grouping, and false clears
        /// all group descriptions rather than removing only OrderID.
        /// </summary>
        private static void GroupingEnabledChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as ArchiverDataGridControl;
            if (control == null)
            {
                return;
            }
            if (e.NewValue is bool grouping)
            {
                if (grouping)
                {
                    control.Group("OrderID");
                }
                else
                {
                    control.UnGroup();
                }
            }
        }

        /// <summary>
        /// Does nothing for a null or blank name, or when there is no CollectionView to group. The
        /// case-insensitive match stops a second description for the same property: asking for
        /// "orderid" when "OrderID" already exists adds nothing.
        /// </summary>
        public void Group(string groupDescription)
        {
            if (string.IsNullOrWhiteSpace(groupDescription))
            {
                return;
            }

            if (CollectionViewSource.GetDefaultView(QueueRolls.ItemsSource) is CollectionView collectionView)
            {
                PropertyGroupDescription GroupByOrderIDDescription = collectionView.GroupDescriptions?.OfType<PropertyGroupDescription>().FirstOrDefault(pgd => pgd.PropertyName.Equals(groupDescription, StringComparison.InvariantCultureIgnoreCase));

                if (GroupByOrderIDDescription == null)
                {
                    collectionView.GroupDescriptions.Add(new PropertyGroupDescription(groupDescription));
                }
            }
        }

        /// <summary>
        /// A null or blank name clears all group descriptions. Otherwise only the first description
        /// whose property name matches, ignoring case, is removed. A name with no match changes
        /// nothing.
        /// </summary>
        public void UnGroup(string groupDescription = null)
        {
            if (CollectionViewSource.GetDefaultView(QueueRolls.ItemsSource) is CollectionView collectionView)
            {
                if (string.IsNullOrWhiteSpace(groupDescription))
                {
                    collectionView.GroupDescriptions.Clear();
                }
                else
                {
                    PropertyGroupDescription GroupByOrderIDDescription = collectionView.GroupDescriptions?.OfType<PropertyGroupDescription>().FirstOrDefault(pgd => pgd.PropertyName.Equals(groupDescription, StringComparison.InvariantCultureIgnoreCase));
                    if (GroupByOrderIDDescription != null)
                    {
                        collectionView.GroupDescriptions.Remove(GroupByOrderIDDescription);
                    }
                }
            }
        }

        /// <summary>
        /// SelectedItem is set before the event is raised, so handlers that read it see the new
        /// selection.
        /// </summary>
        private void QueueItemsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedItem = QueueRolls.SelectedItem;
            SelectionChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Does nothing while the grid has no items source. When grouping is on, OrderID grouping
        /// is re-applied so a newly assigned source's default view also gets it. Group never adds a
        /// duplicate, so repeated calls are harmless.
        /// </summary>
        public void RefreshItemsSource()
        {
            if (QueueRolls.ItemsSource != null)
            {
                if (GroupingEnabled)
                {
                    Group("OrderID");
                }
                ICollectionView view = CollectionViewSource.GetDefaultView(QueueRolls.ItemsSource);
                view.Refresh();
            }
            
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to its DataGridRow and toggles that
        /// row's details. If the sender is not a Visual, or no row encloses it, nothing changes.
        /// </summary>
        private void ShowHideDetails(object sender, RoutedEventArgs e)
        {
            Visual visual = sender as Visual;

            while (visual != null)
            {
                if (visual is DataGridRow dataGridRow)
                {
                    // Toggle.
                    dataGridRow.DetailsVisibility = (dataGridRow.DetailsVisibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
                    return;
                }
                visual = VisualTreeHelper.GetParent(visual) as Visual;
            }
        }

        /// <summary>
        /// This property and the two below pass straight through to the grid.
        /// </summary>
        public ItemCollection Items
        {
            get
            {
                return QueueRolls.Items;
            }
        }

        public int SelectedIndex
        {
            get
            {
                return QueueRolls.SelectedIndex;
            }
            set
            {
                QueueRolls.SelectedIndex = value;
            }
        }

        public IList SelectedItems
        {
            get
            {
                return QueueRolls.SelectedItems;
            }
        }
    }
}

/*
 * Window that lists archivable roll tickets from the ticket archiver service and shows space
 * figures for the orders path. The constructor makes the window its own DataContext, creates the
 * commands, turns on grouping in the grid, starts a background load of tickets and computes space.
 * Tickets arrive on a worker thread and are added through the Dispatcher. Each addition or removal
 * recomputes Occupied, and the Occupied, Available and Total setters raise PropertyChanged. The
 * archive command archives selected ArchivingInfo items whose mode is not None and drops each
 * success from the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TubeContracts.Infrastructure;
using TubeContracts.QLink;

namespace JalbeNix.QLink.UI
{
    using System;
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Windows;
    using NLog;
    using ServiceRegistry;
    using TubeSystem.Workflow.Archiving;
    using TubeWpfControls;
    using TubeWpfControls.Commands;
    using static TubeSystem.Workflow.Archiving.TicketArchiver;

    /// <summary>
    /// Interaction logic for ArchiverManagementWindow.xaml
    /// </summary>
    public partial class ArchiverManagementWindow : Window, INotifyPropertyChanged
    {
        static NLog.Logger log = LogManager.GetCurrentClassLogger();

        private long m_Occupied;
        private long m_Available;
        private long m_Total;
        /// <summary>
        /// The setter is the only place that hooks CollectionChanged, so this starting collection
        /// is not hooked. Code that changes it calls UpdateOccupied itself.
        /// </summary>
        private ObservableCollection<IRollTicket> m_SelectedRollTicketQueue = new ObservableCollection<IRollTicket>();
        /// <summary>
        /// Both services are looked up once at construction. The cast throws if the registry holds
        /// another type, while the as form yields null.
        /// </summary>
        private IQLinkConnectNotificationService m_QLinkConnectService = (IQLinkConnectNotificationService)ServiceExtensions.Services[ServiceType.QLinkConnectService];
        private IMVVMService m_MVVMService = ServiceExtensions.Services[ServiceType.MVVMService] as IMVVMService;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starting with an empty delegate that subscribers cannot remove keeps the event non-null,
        /// which NotifyPropertyChange relies on.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        #region commands
        /// <summary>
        /// Command for archiving a selected roll
        /// </summary>
        public RelayCommand<IList> ArchiveRollCommand { get; private set; }

        /// <summary>
        /// Command for closing the window
        /// </summary>
        public ActionCommand CommandClose { get; private set; }
        /// <summary>
        /// Information about the currently selected inventory
        /// </summary>
        public ObservableCollection<IRollTicket> SelectedRollTicketQueue
        {
            get => m_SelectedRollTicketQueue;
            // A null value or the same instance changes nothing. Otherwise the change handler
            // moves from the old collection to the new one, the property change is raised and all
            // space figures are recomputed.
            set
            {
                // null will result in starting without any inventory
                if (value == null)
                {
                    return;
                }
                if (m_SelectedRollTicketQueue != value)
                {
                    if (m_SelectedRollTicketQueue != null)
                    {
                        m_SelectedRollTicketQueue.CollectionChanged -= OnQueueContentChanged;
                    }
                    m_SelectedRollTicketQueue = value;
                    m_SelectedRollTicketQueue.CollectionChanged += OnQueueContentChanged;
                    OnPropertyChanged();
                    UpdateSpace();
                }
            }
        }

        /// <summary>
        /// Any add, remove or reset on a hooked collection recomputes Occupied.
        /// </summary>
        private void OnQueueContentChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateOccupied(SelectedRollTicketQueue);
        }

        /// <summary>
        /// Reads free and total space for the orders path. If GetDirectoryFree returns false,
        /// Available and Total keep their earlier values, but Occupied is still recomputed.
        /// </summary>
        public void UpdateSpace()
        {
            ObservableCollection<IRollTicket> queue = SelectedRollTicketQueue;
            if (queue != null)
            {
                if (AuxiliaryFunctions.IO.Directories.GetDirectoryFree(AuxiliaryFunctions.IO.Directories.PathOrders, out string _, out long free, out long total))
                {
                    Total = total;
                    Available = free;
                }

                UpdateOccupied(queue);
            }
        }

        /// <summary>
        /// Sums RollSize over the queue: rolls of 100, 250 and 50 give 400. An empty queue gives 0.
        /// </summary>
        private void UpdateOccupied(ObservableCollection<IRollTicket> queue)
        {
            if (queue != null)
            {
                long size = 0;
                foreach (IRollTicket roll in queue)
                {
                    size += roll.RollSize;
                }
                Occupied = size;
            }
        }

        /// <summary>
        /// How much space is allocated on the database
        /// </summary>
        public long Occupied
        {
            get => m_Occupied;
            set
            {
                // This setter and the two below raise PropertyChanged only when the value differs.
                if (value != m_Occupied)
                {
                    m_Occupied = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// How much space is available on the selected inventory
        /// </summary>
        public long Available
        {
            get => m_Available;
            set
            {
                if (value != m_Available)
                {
                    m_Available = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// How much space is available total
        /// </summary>
        public long Total
        {
            get => m_Total;
            set
            {
                if (value != m_Total)
                {
                    m_Total = value;
                    NotifyPropertyChange();
                }
            }
        }
        #endregion properties

        /// <summary>
        /// Creates a new window on each call. Topmost is true unless a debugger is attached, and
        /// the Topmost command-line argument forces it on even then.
        /// </summary>
        public static void ShowArchiverManager()
        {
            Window window = new ArchiverManagementWindow
            {
                Topmost = !Debugger.IsAttached
                  || AuxiliaryFunctions.CommandLineParser.Arguments.Instance["Topmost"].IsSet,
            };

            window.Show();
        }

        private ArchiverManagementWindow()
        {
            this.DataContext = this;

            // Can-execute checks the grid's current selection, not the command parameter. Close
            // can always execute.
            ArchiveRollCommand = new RelayCommand<IList>((p) => ArchiveRoll(p), (p) => CanExecuteProxy(CanArchiveRoll(p)));
            CommandClose = new ActionCommand((p) => Close(), (p) => CanExecuteProxy());

            InitializeComponent();

            // QueueRolls exists only after InitializeComponent. Setting this runs the grouping
            // callback, which groups only if the grid already has an items source.
            QueueRolls.GroupingEnabled = true;

            QueueRolls.ShowContextMenu = false;

            // FillList returns at once, so UpdateSpace first sums only what has loaded so far.
            // Each later addition updates Occupied again.
            FillList();

            UpdateSpace();
        }

        /// <summary>
        /// Tickets are enumerated on a worker thread. Each one is added through a synchronous
        /// Dispatcher.Invoke because the bound collection must change on the UI thread. Calling
        /// this again appends the tickets again, because nothing removes duplicates.
        /// </summary>
        public void FillList()
        {
            if (ServiceExtensions.Services[ServiceType.TicketArchiver] is ITicketArchiver ticketArchiverService)
            {
                // Run async or else it would freeze the UI
                System.Threading.Tasks.Task.Run(() =>
                {
                    foreach (IRollTicket ticket in ticketArchiverService.ListArchiveTickets())
                    {
                        Dispatcher.Invoke(() =>
                        {
                            SelectedRollTicketQueue.Add(ticket);
                            UpdateOccupied(SelectedRollTicketQueue);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// The view is regrouped and refreshed each time the window is activated.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            QueueRolls.RefreshItemsSource();
            base.OnActivated(e);
        }

        /// <summary>
        /// DragMove needs the left button held, so only a left click starts moving the window.
        /// </summary>
        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Items that are not ArchivingInfo, or whose mode is None, are skipped. A roll whose
        /// Archive returns false stays in the queue.
        /// </summary>
        private void ArchiveRoll(IList p)
        {
            // Add the selected items to the temporary list
            List<ArchivingInfo> toArchive = new List<ArchivingInfo>();
            foreach (object roll in p)
            {
                if (roll is ArchivingInfo archivingInfo && archivingInfo.ArchiveMode != ArchivingMode.None)
                {
                    toArchive.Add(archivingInfo);
                }
            }
            // Only archive after adding all to the new list
            // so nothing is missed
            foreach (ArchivingInfo roll in toArchive)
            {
                bool success = roll.Archive();
                if (success)
                {
                    SelectedRollTicketQueue.Remove(roll);
                    UpdateOccupied(SelectedRollTicketQueue);
                }
            }
        }

        /// <summary>
        /// True as soon as one selected item is an ArchivingInfo whose mode is not None. An empty
        /// selection gives false.
        /// </summary>
        private bool CanArchiveRoll(IList rolls)
        {
            foreach (object p in QueueRolls.SelectedItems)
            {
                if (p is ArchivingInfo roll && roll.ArchiveMode != ArchivingMode.None)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns its argument, and the default of true makes a command always executable.
        /// </summary>
        private bool CanExecuteProxy(bool context = true)
        {
            return context;
        }

        #region closing the window
        /// <summary>
        /// Cancel stays false, so the window is hidden and the close still goes ahead.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = false;
            Hide();
        }
        #endregion closing the window

        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Looked up on each access, and null if the registry entry is not an
        /// IQLinkProductionService.
        /// </summary>
        private IQLinkProductionService m_QLinkProductionService
        {
            get
            {
                return ServiceExtensions.Services[ServiceType.QLinkProductionService] as IQLinkProductionService;
            }
        }
    }
}

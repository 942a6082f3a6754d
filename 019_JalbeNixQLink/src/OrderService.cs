/*
 * Keeps the list of production orders and the current roll ticket, and switches between them.
 * Initialize takes the storage, licensing and roll-counter services from the registry, restores
 * the production queues and seeds the list with a no-order placeholder. It then starts LoadOrders
 * on a worker thread to read saved orders from disk. Change, Reset, LoadOrders and
 * OnRemoteRollTicketChanged edit orders under m_lock, and order switches raise OrderChanged before
 * the storage service is told. GenerateNewRollTicket and FinishRoll move the current roll ticket
 * through the production queues, and GenerateNewRollTicket raises RollChanged, which
 * RollTicketService listens to.
 */
using AuxiliaryFunctions.IO;
using Brilato.Core;
using Brilato.Core.Services;
using Brilato.Licensing;
using Brilato.Licensing.Extensions;
using JalbeNix.QLink.RollManagement;
using JalbeNix.QLink.Services;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.IO;
using TubeContracts.QLink;
using TubeRecorder.DefectFile;
using TubeResources;
using TubeSystem;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;
using TubeSystem.Workflow.NetCounters;
using TubeSystem.Workflow.DirectoryQueues;
using IOrderService = TubeSystem.Workflow.IOrderService;
using IRollTicket = TubeContracts.QLink.IRollTicket;

namespace JalbeNix.QLink
{
    public class OrderService : IInitializableService, IService, IOrderService
    {
        #region Properties

        /// <summary>
        /// Replaced by Change, Add and LoadOrders under m_lock; Current returns it.
        /// </summary>
        private Order currentOrder;

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public IRollTicket               CurrentRollTicket { get; set; }
        public TubeSystem.Workflow.NetCounters.IOrder[] Orders
        {
            get
            {
                // ToArray hands callers a separate array, so orders added later do not appear in
                // what they hold.
                TubeSystem.Workflow.NetCounters.IOrder[] data = m_Orders.ToArray();
                return data;
            }
        }

        public TubeSystem.Workflow.NetCounters.IOrder Current
        {
            get
            {
                return currentOrder;
            }
        }

        public bool HasOrders
        {
            get
            {
                // Initialize puts the no-order placeholder into the list first, so a count above
                // one means at least one other order is held.
                return m_Orders.Count > 1;
            }
        }

        public bool IsReady
        {
            get
            {
                // True only once LoadOrders has finished and the production queues report ready.
                // Before Initialize has succeeded the queues are null and this throws.
                return m_IsReady && m_RollTicketProductionQueues.IsReady;
            }
        }

        public bool Initialized { get; private set; }

        public ServiceType ServiceType
        {
            get { return ServiceType.ORDER_SERVICE; }
        }

        #endregion Properties

        #region Events

        public event Action<TubeSystem.Workflow.NetCounters.IOrder> OrderChanged = delegate { };
        public event RollChangedDelegate RollChanged = delegate { };

        #endregion Events

        #region Data

        private List<Order> m_Orders = new List<Order>();

        private object m_lock = new object();

        private bool m_IsReady;
        PressRollTicketQueues m_RollTicketProductionQueues;
        StorageService m_StorageService;
        Brilato.Licensing.ILicenseService m_LicenseService;

        #endregion Data

        # region Constructor Setup

        public OrderService()
        {
            // register with ServiceRegistry
            this.Register();
        }

        private bool CheckRepeatCount(IRollTicket roll)
        {
            // Returns false when writer registration on the roll's user list fails, and then the
            // header is not read at all.
            if (!new RollUserList(roll).RegisterWriter("TubeScanRollCreator", 3000))
                return false;
            try
            {
                // Reads rollmap.tdf from the roll's relative directory under the folder it was
                // deserialized from.
                DefectFileHeaderStruct header = nqDefectFile.ReadHeader(Path.GetFullPath(Path.Combine(roll.DeserializedFrom, roll.RelativeDirectory, "rollmap.tdf")));
                // Counters are taken from the file only while the repeat counter is still zero, so
                // a ticket that already carries counts keeps them.
                if (roll.RepeatCounter == 0)
                {
                    roll.RepeatCounter = header.RepeatCount;
                    roll.InspectionOffCounter = header.NotInspectedCount;
                    roll.DefectCounter = (int)header.DefectEntries;
                }
            }
            catch (Exception ex)
            {
                // A missing or unreadable header only logs; the roll is still accepted by
                // returning true.
                logger.Warn(ex, "Couldn't read rollmap header");
            }

            return true;
        }

        #endregion Constructor Setup

        #region ISERVICE Override Initialize()

        public void Initialize()
        {

            // A repeat call after success does nothing. If the required services were missing,
            // Initialized stays false and a later call tries again.
            if (Initialized)
            {
                return;
            }

            m_StorageService = ServiceExtensions.Services[ServiceType.QLINKSTANDALONE_STORAGE_SERVICE] as StorageService;
            m_LicenseService = ServiceExtensions.Services[ServiceType.LICENSING_SERVICE] as ILicenseService;

            // All three services must be registered; otherwise no placeholder order is created and
            // LoadOrders does not start.
            if (m_StorageService != null && m_LicenseService != null && this.GetRegistry()[ServiceType.ROLL_COUNTER] != null)
            {
                m_RollTicketProductionQueues = new PressRollTicketQueues(m_LicenseService != null && m_LicenseService.IsLicenseFeatureEnabled(Licenses.QLinkLIgntsourcePro));
                // CheckRepeatCount is handed in as the callback used for each roll being restored.
                m_RollTicketProductionQueues.RestoreProduction(m_LicenseService.IsLicenseFeatureEnabled(Licenses.RollTransfer), CheckRepeatCount);

                // The placeholder becomes current before LoadOrders starts, so Current is never
                // null while orders load.
                var initialOrder = new Order(UserMessages.NO_ORDER);
                m_Orders.Add(initialOrder);
                currentOrder = initialOrder;

                m_StorageService.JobNameChanged += OnJobNameChanged;

                // Do not block initialization
                Task.Run(() => LoadOrders(initialOrder));

                Initialized = true;
            }
            WebNetCountersSupport.CommunicationInstance.WebNetCountersChanged += UpdateRollWorkflowCounters;
        }



        public void UpdateRollWorkflowCounters(WebNetCountersSupport workflowCounters)
        {
            // Only an order already in the list is updated; counters for an unknown order ID are
            // dropped.
            var order = m_Orders.FirstOrDefault(o => o.OrderID == workflowCounters.RollInfo.OrderID);
            if (order != null)
            {
                order.UpdateWorkflowCounters(workflowCounters);
                var currentWorkflowRoll = workflowCounters.RollInfo as IRollTicket;
                if (currentWorkflowRoll != null && CurrentRollTicket != null && CurrentRollTicket.IsSameRollAs(currentWorkflowRoll))
                {
                    // Copies lane states only up to the shorter lane array. With four lanes on the
                    // current ticket and three in the update, lanes 0 to 2 change and lane 3 keeps
                    // its state.
                    int laneCount = Math.Min(CurrentRollTicket.LaneStates.Length, currentWorkflowRoll.LaneStates.Length);
                    for (int i = 0; i < laneCount; i++)
                    {
                        CurrentRollTicket.ChangeLaneState(i, currentWorkflowRoll.LaneStates[i]);
                    }
                }
            }
        }

        #endregion ISERVICE Override Initialize()

        #region Manage & Change IOrder

        public void FinishRoll()
        {
            // The counter values are read before the roll ID check, so even a ticket without an ID
            // gets its final counts.
            int finishedRepeatCounter = RollCounter.RepeatCount;
            int finishedRepeatDefectiveSecond = RollCounter.GetDefectiveRepeatCount(false, TubeContracts.Enums.LaneDefectSize.SmallDefect, finishedRepeatCounter);
            CurrentRollTicket.UpdateCounter(finishedRepeatCounter, finishedRepeatDefectiveSecond, RollCounter.NotInspectedRepeats);

            string rollID = CurrentRollTicket.RollID;

            // in order to stop the webservice and the QLite transfer from loading a particular roll.
            if (string.IsNullOrWhiteSpace(rollID))
            {
                return;
            }
            logger.Info("Finishing roll {0}.", rollID);
            NLog.LogManager.Flush();
            // CurrentRollTicket must be a RollTicket instance; the casts here and below throw
            // otherwise.
            m_RollTicketProductionQueues.FinishRoll((RollTicket)CurrentRollTicket, QLinkProductionService.IsInProduction, m_LicenseService.IsLicenseFeatureEnabled(Licenses.RollTransfer));

            // This method should be called immediately after a roll ticket has been finished.
            ((RollTicket)CurrentRollTicket).BackUpToDataDirectory();
            logger.Info("Finished roll {0}.", rollID);
        }


        public void UpdateRepeatConfig(bool settingsChanged)
        {
            if (CurrentRollTicket != null)
                JalbeNix.QLink.Services.IRollTicketExtensions.UpdateRepeatConfig(CurrentRollTicket);
        }

        public void OnEvent(ConnectNotificationBase notification)
        {
            (ServiceExtensions.Services[ServiceType.QLinkConnectNotificationService] as IQLinkConnectNotificationService)?.RaiseInspectionEvent(notification);
        }

        public void GenerateNewRollTicket()
        {
            // Without QLink settings, no ticket is generated and nothing changes.
            if (QLinkSettings == null)
            {
                return;
            }

          // The production flag is read once so that queueing, next-roll handling and the
          // RollChanged event all see the same value.
          bool isInProduction = QLinkProductionService.IsInProduction;

          // While orders are still loading, the new ticket is placed under the debug path instead
          // of the default order path.
          IRollTicket newRollTicket = m_NextRollService.GenerateNextRollTicket(Current, !IsReady ? AuxiliaryFunctions.IO.Directories.PathDebug : AuxiliaryFunctions.IO.Directories.PathDefaultOrder);

            if (CurrentRollTicket != null && CurrentRollTicket.LostMeters > 0)
            {
                logger.Warn("Lost {0:0.0} repeats ({1:0.00} meters) due to camera errors for roll {2}", CurrentRollTicket.LostRepeats, CurrentRollTicket.LostMeters, CurrentRollTicket);
            }

            IRollTicket old = this.CurrentRollTicket;

            CurrentRollTicket = newRollTicket;
            var rollCounter = RollCounter;
            if (rollCounter != null)
                rollCounter.RollNumber = newRollTicket.RollNumber;

            // Only in production does the new roll enter the queues and advance the next-roll
            // info; otherwise the next-roll service is reset.
            if (isInProduction)
            {
                m_RollTicketProductionQueues.StartNewRoll((RollTicket)newRollTicket);
                m_NextRollService.UpdateNextRollInfo(newRollTicket);
            }
            else
            {
                m_NextRollService.Reset();
            }

            // RollChanged fires before the storage service and rollmap are updated;
            // RollTicketService records the old ticket as Last here.
            RollChanged(newRollTicket, old, isInProduction);
            m_StorageService.RollChanged(newRollTicket);

            if (ServiceExtensions.Services[ServiceType.ROLLMAP_SERVICE] is IClearable rollMapService)
            {
                rollMapService.Clear();
            }
        }

        /// <summary>
        /// Changes the IOrder to orderID
        /// if order is empty, store current NetCounters and reset to NO_ORDER
        /// </summary>
        /// <param name="orderID"></param>
        /// <param name="storeCurrent"></param>
        public void Change(string orderID, bool storeCurrent = true)
        {
            lock (m_lock)
            {
                if (string.IsNullOrEmpty(orderID))
                {
                    orderID = UserMessages.NO_ORDER;
                }

                // The current order is stored before the IDs are compared, so asking for the
                // current order again still stores it but raises no event.
                if (Current != null)
                {
                    if (storeCurrent)
                    {
                        Current.Store();
                    }
                    if (Current.OrderID.Equals(orderID))
                    {
                        return;
                    }
                }

                // An ID not yet in the list makes Add create the order and set it as current.
                var order = m_Orders.FirstOrDefault(p => orderID.Equals(p.OrderID));

                if (order != null)
                {
                    currentOrder = order;
                }
                else
                {
                    Add(orderID);
                }

                // Both notifications run while m_lock is held, so handlers run inside the lock.
                OrderChanged(currentOrder);
                m_StorageService.OrderChanged(currentOrder);
            }
        }

        public TubeSystem.Workflow.NetCounters.Order FindOrder(string orderID)
        {
            // Blank or whitespace IDs give null without searching.
            if (String.IsNullOrWhiteSpace(orderID)) { return null; }
            try
            {
                return m_Orders.FirstOrDefault(p => orderID.Equals(p.OrderID));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Switches to the placeholder order. Change takes m_lock again on the same thread, which
        /// the reentrant lock allows.
        /// </summary>
        public void Reset()
        {
            lock (m_lock)
            {
                var order = m_Orders.FirstOrDefault(p => p.IsNoOrder);
                Set(order);
            }
        }
        #endregion Manage & Change IOrder

        #region Private

        /// <summary>
        /// A null order is ignored, which covers Reset finding no placeholder.
        /// </summary>
        private void Set(Order order, bool storeCurrent = true)
        {
            if (order == null)
            {
                return;
            }
            Change(order.OrderID, storeCurrent);
        }

        private void LoadOrders(Order initalOrder)
        {
            string[] dirs;

            // Retries every second until the orders directory can be listed. Only IOException is
            // retried; other exceptions end the worker task.
            while (true)
            {
                try
                {
                    // Makes the placeholder current without storing the previous order. If it is
                    // already current, Change returns at once.
                    Set(initalOrder, false); // get the directories
                    dirs = GetDirectories();
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(1000);
                }
            }

            var dirsToDelete = new List<DirectoryInfo>();

            foreach (var dir in dirs)
            {
                try
                {
                    var directoryInfo = new DirectoryInfo(dir);
                    // The ticket system folder and the no-order folder are skipped, so neither
                    // becomes an order.
                    if (!directoryInfo.Name.Equals("TicketSystem")
                        && (!directoryInfo.Name.Equals("No_Order")))
                    {
                        var order = Order.Restore(directoryInfo);
                        // An empty order whose folder has no subfolders is not loaded, and its
                        // folder is queued for deletion after the loop.
                        if (order.IsEmpty && directoryInfo.GetDirectories().Length == 0)
                        {
                            dirsToDelete.Add(directoryInfo);
                            continue;
                        }

                        lock (m_lock)
                        {
                            // An order made by Change while loading is replaced by the restored one.
                            var index = m_Orders.FindIndex(p => order.OrderID.Equals(p.OrderID));
                            // Indexing by order ID keeps one entry per ID. When the replaced entry
                            // is the current order, the restored one becomes current and listeners
                            // are told again.
                            if (index < 0)
                            {
                                m_Orders.Add(order);
                            }
                            else if (currentOrder == m_Orders[index])
                            {
                                m_Orders[index] = order;
                                currentOrder = order;
                                OrderChanged(currentOrder);
                                m_StorageService.OrderChanged(currentOrder);
                            }
                            else
                            {
                                m_Orders[index] = order;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Error loading Order {0}", dir);
                }
            }

            DeleteEmptyOrderDirectories(dirsToDelete);

            // Set only after every folder has been processed; IsReady depends on it.
            m_IsReady = true;
        }

        public void NameProductionRoll(NameRollRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Resolves the orders path through a symbolic link when it has a target. Any error while
        /// reading the link falls back to the configured path.
        /// </summary>
        private static String[] GetDirectories()
        {
            var path = Directories.PathOrders;
            try
            {
                var linkTarget = SymbolicLink.GetTarget(Directories.PathOrders);
                if (linkTarget != null)
                {
                    path = linkTarget;
                }
            }
            catch
            {
                // ignored
            }
            // An IOException from listing the folders reaches LoadOrders, which retries.
            return Directory.EnumerateDirectories(path).ToArray();
        }

        private void DeleteEmptyOrderDirectories(List<DirectoryInfo> dirs)
        {
            foreach (var directoryInfo in dirs)
            {
                try
                {
                    // Deletes recursively; a failed delete is logged and the remaining folders are
                    // still tried.
                    Directory.Delete(directoryInfo.FullName, true);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Could not delete empty order directory {0}", directoryInfo.Name);
                }
            }
        }

        /// <summary>
        /// Change calls this while holding m_lock; the new order becomes current as well as being
        /// added.
        /// </summary>
        private void Add(string orderID)
        {
            currentOrder = new Order(orderID);
            m_Orders.Add(currentOrder);
        }

        public void OnRemoteRollTicketChanged(TubeSystem.Objects.Orders.RollTicket data)
        {
            if (data == null) return;
            lock (m_lock)
            {
                // This local shadows the currentOrder field and leaves the current order
                // unchanged.
                var currentOrder = m_Orders.FirstOrDefault(p => p.OrderID == data.OrderID);
                if (currentOrder != null)
                {
                    // Searches positions with the ticket's article ID, then their roll counters
                    // for the same roll, and changes the state of the first match only.
                    var rollToChange = currentOrder.OrderPositions
                            .Where(s => s.ArticleID == data.ArticleID)
                            .Select(s => s.RollCounters)
                            .SelectMany(x => x
                                .Where(s => data.IsSameRollAs(s.Roll))
                                .Select(s => s.Roll))
                            .FirstOrDefault();
                    if (rollToChange != null)
                    {
                        rollToChange.ChangeState(data.State);
                    }
                }
            }
        }

        public void OnJobNameChanged(IStorage old, IStorage @new)
        {

            // Only real orders take the display job name; the placeholder order is left alone.
            if (Current != null && !Current.IsNoOrder)
            {
                Current.CurrentPosition.TemplateName = m_StorageService.CurrentDisplayJobName;
            }
        }

        #endregion Private

        public bool CanChangeOrder()
        {
            // Both checks are evaluated with the non-short-circuit &. The result is true only for
            // a real order that already has at least one position.
            bool noOrder = !Current.IsNoOrder;
            
            bool noPositionsAtCurrentOrder = Current.OrderPositions.Count > 0;

            return noOrder & noPositionsAtCurrentOrder;
        }

        #region BrilatoService interfaces

        #region Rollticket Service stuff

        /// <summary>
        /// These properties look the service or settings up in the registry on every access and
        /// yield null when it is missing or of another type.
        /// </summary>
        TubeContracts.Configuration.IRollCounterSettings RollCounterSettings => ServiceExtensions.Settings[SettingsType.PRERECORD] as TubeContracts.Configuration.IRollCounterSettings;

        private IQLinkSettings QLinkSettings => ServiceExtensions.Settings[SettingsType.QLINK] as IQLinkSettings;

        private IRollCounterWriteService RollCounter => ServiceExtensions.Services[ServiceType.ROLL_COUNTER] as IRollCounterWriteService;

        private IQLinkProductionService QLinkProductionService => ServiceExtensions.Services[ServiceType.QLINK_PRODUCTIONSERVICE] as IQLinkProductionService;

        private INextRollService m_NextRollService => ServiceExtensions.Services[ServiceType.NEXT_ROLL_SERVICE] as INextRollService;

        #endregion Rollticket Service stuff
        #endregion BrilatoService interfaces
    }
}

/*
 * Tracks the production orders and which one is current, restoring them from the order directories
 * on disk. Initialize resolves the storage and roll counter services and seeds the list with a
 * NO_ORDER order as current. It then loads the saved orders on a background task, which sets
 * IsReady when done. Change, Reset, RollTicketChanged and the loader share one lock over the list
 * and the current order. A switch to a different order is announced through the static
 * OrderChanged event.
 */
using JalbeNix.ServiceRegistry;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TubeResources;
using TubeSystem.Workflow.NetCounters;
using System.Threading.Tasks;
using AuxiliaryFunctions.IO;
using TubeContracts.Enums;

namespace TubeSystem.Workflow
{
    public class OrderManagementService : IInitializableService, IOrderManagementService
    {
        #region private

        private Order currentOrder = null;
        private List<Order> m_Orders = new List<Order>();

        private object m_lock = new object();

        #endregion private

        #region public

        public IOrder[] Orders => m_Orders.ToArray();

        public IOrder Current => currentOrder;

        /// <summary>
        /// Initialize puts a NO_ORDER entry in the list, so a count above one means at least one
        /// real order is loaded.
        /// </summary>
        public bool HasOrders => m_Orders.Count > 1;

        public bool Initialized => m_StorageService != null && m_RollCounterService != null;

        public void Initialize()
        {
            if (this.Initialized)
                return;

            m_StorageService = ServiceExtensions.Services[ServiceType.Storage] as IStorageService;
            m_RollCounterService = ServiceExtensions.Services[ServiceType.RollCounter] as IRollCounterReadService;

            // If either service is missing from the registry, nothing is set up and a later call
            // repeats the lookup.
            if (this.Initialized)
            {
                var initialOrder = new Order(UserMessages.NO_ORDER);

                m_Orders.Add(initialOrder);
                currentOrder = initialOrder;
                m_StorageService.JobNameChanged += OnJobNameChanged;

                // Loading runs on a thread-pool task, so Orders can still grow after Initialize
                // returns; IsReady tells when loading has finished.
                Task.Run(() => LoadOrders(initialOrder));
            }
        }

        #endregion public

        public OrderManagementService()
        {
            this.Register();
        }

        #region IOrderManagementService Members

        public ServiceType ServiceType => ServiceType.OrderManagement;

        public bool IsReady { get; private set; } = false;

        public NextRollInfo NextRoll { get; private set; } = new NextRollInfo();

        #endregion IOrderManagementService Members

        #region services

        private IStorageService m_StorageService;

        /// <summary>
        /// Held only as an object; in this class its sole use is deciding Initialized.
        /// </summary>
        private object m_RollCounterService;

        #endregion services

        #region public

        public void Change(string orderID, bool storeCurrent = true)
        {
            lock (m_lock)
            {
                if (String.IsNullOrEmpty(orderID))
                    orderID = UserMessages.NO_ORDER;

                if (this.Current != null)
                {
                    // The current order is stored before the ID comparison, so it is stored even
                    // when it is already the requested order. In that case the method returns
                    // without raising OrderChanged.
                    if (storeCurrent)
                        this.Current.Store();

                    if (this.Current.OrderID.Equals(orderID))
                        return;
                }

                var order = m_Orders.FirstOrDefault(p => orderID.Equals(p.OrderID));
                if (order != null)
                {
                    currentOrder = order;
                }
                else
                {
                    Add(orderID);
                }

                OrderChanged(this.currentOrder);
            }
        }

        public Order FindOrder(string orderID)
        {
            if (string.IsNullOrWhiteSpace(orderID))
            {
                return null;
            }
            try
            {
                // This search does not take the lock, and any exception it throws is turned into
                // null.
                return this.m_Orders.FirstOrDefault(p => orderID.Equals(p.OrderID));
            }
            catch
            {
                return null;
            }
        }

        public void Reset()
        {
            lock (m_lock)
            {
                // Set re-enters the lock through Change, which the reentrant C# lock allows on the
                // same thread. If there is no NO_ORDER entry, Set returns and nothing changes.
                Set(this.m_Orders.FirstOrDefault(p => p.IsNoOrder), true);
            }
        }

        #endregion public

        #region public static

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The event is static, so all instances share one subscriber list. The empty delegate
        /// means invoking it needs no null check.
        /// </summary>
        public static event Action<IOrder> OrderChanged = delegate { };

        #endregion public static

        #region private

        private void Set(Order order, bool storeCurrent = true)
        {
            if (order == null)
                return;

            Change(order.OrderID, storeCurrent);
        }

        private void LoadOrders(Order initalOrder)
        {
            string[] direcDirectories;
            // Retries once a second until the order root can be listed; only IOException is
            // retried. Set(initialOrder, false) switches back to NO_ORDER without storing the
            // order it replaces, and does nothing if NO_ORDER is already current.
            while (true)
            {
                try
                {
                    Set(initalOrder, false);
                    direcDirectories = GetDirectories();
                    break;
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }

            List<DirectoryInfo> emptyDirectories = new List<DirectoryInfo>();

            foreach (string directoryName in direcDirectories)
            {
                try
                {
                    DirectoryInfo info = new DirectoryInfo(directoryName);

                    if (info.Name.Equals("TicketSystem") || info.Name.Equals("No_Order"))
                        continue;

                    var order = Order.Restore(info);
                    // A directory is deleted only when its restored order is empty and it has no
                    // subdirectories. An empty order that has subdirectories is still added to the
                    // list.
                    if (order.IsEmpty && info.GetDirectories().Length == 0)
                    {
                        emptyDirectories.Add(info);
                        continue;
                    }

                    lock (m_lock)
                    {
                        m_Orders.Add(order);
                    }
                }
                catch (Exception e)
                {
                    // A directory that fails to restore is logged and skipped, so one bad order
                    // does not stop the rest from loading.
                    logger.Warn(e, "Error loading Order {0}", directoryName);
                }
            }

            DeleteEmptyOrderDirectories(emptyDirectories);

            IsReady = true;
        }

        private static string[] GetDirectories()
        {
            string orderPath = Directories.PathOrders;

            try
            {
                // When the orders path is a symbolic link, its target is listed instead. If
                // resolving the link fails or gives null, the configured path is used.
                string pathLink = SymbolicLink.GetTarget(Directories.PathOrders);
                if (pathLink != null)
                    orderPath = pathLink;
            }
            catch
            {
            }

            return Directory.EnumerateDirectories(orderPath).ToArray();
        }

        private void DeleteEmptyOrderDirectories(List<DirectoryInfo> dirs)
        {
            foreach (var dir in dirs)
            {
                try
                {
                    Directory.Delete(dir.FullName, true);
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Could not delete empty order directory {0}", dir.Name);
                }
            }
        }

        private void Add(string orderID)
        {
            this.currentOrder = new Order(orderID);
            this.m_Orders.Add(this.currentOrder);
        }

        #endregion private

        #region Change

        public void RollTicketChanged(Objects.Orders.RollTicket data)
        {
            if (data == null)
                return;

            lock (m_lock)
            {
                var foundOrder = m_Orders.FirstOrDefault(p => p.OrderID == data.OrderID);
                if (foundOrder != null)
                {
                    // Takes the order's positions with the ticket's article ID, flattens their
                    // roll counters and picks the first roll that IsSameRollAs the ticket, then
                    // sets that roll's state to the ticket's state. A ticket whose order or roll
                    // is not in the list changes nothing.
                    var foundTicket = foundOrder.OrderPositions.Where(s => s.ArticleID == data.ArticleID).Select(s => s.RollCounters).SelectMany(x => x.Where(s => data.IsSameRollAs(s.Roll)).Select(s => s.Roll)).FirstOrDefault();
                    if (foundTicket != null)
                    {
                        foundTicket.ChangeState(data.State);
                    }
                }
            }
        }

        public void OnJobNameChanged(IStorage old, IStorage @new)
        {
            if (Current != null && !Current.IsNoOrder)
                Current.CurrentPosition.TemplateName = m_StorageService.CurrentDisplayJobName;
        }
        /// <summary>
        /// Checks if the ORder is changable
        /// </summary>
        /// <returns></returns>
        public bool CanChangeOrder()
        {
            // True only for a real order that has at least one position.
            return (!Current.IsNoOrder && Current.OrderPositions.Count > 0);
        }
        #endregion Change
    }
}

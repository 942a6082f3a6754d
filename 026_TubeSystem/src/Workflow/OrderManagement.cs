/*
 * Keeps the in-memory list of orders and which one is current. The constructor seeds a placeholder
 * "no order" entry, makes it current, and starts a background load of order directories from disk.
 * Switching goes through Change, which stores the old order, picks or creates the target and
 * raises the static OrderChanged event while holding m_lock; Reset reaches Change through Set.
 * LoadOrders merges restored orders into the list, replacing entries with the same ID, and sets
 * IsReady when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using AuxiliaryFunctions.Extensions;
using AuxiliaryFunctions.IO;

using NLog;

using TubeResources;
using TubeSystem.Workflow.NetCounters;
using TubeUtilities.Helper;

namespace TubeSystem.Workflow
{
    public class OrderManagement
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Notifies that another order in the system has been switched to. 
        /// </summary>
        public static event Action<IOrder> OrderChanged = a => { };


        public IOrder[] Orders
        {
            get
            {
                // ToArray builds a new array on each call, so callers get a snapshot and cannot
                // change the internal list.
                return m_Orders.ToArray();
            }
        }

        public IOrder Current
        {
            get
            {
                return currentOrder;
            }
        }

        /// <summary>
        /// Set to true only at the end of LoadOrders, after every directory has been tried and
        /// empty ones deleted.
        /// </summary>
        public bool IsReady { get; private set; } = false;
        private Order currentOrder = null;
        private List<Order> m_Orders = new List<Order>();

        /// <summary>
        /// Taken by Change, Reset, RemoteRollTicketChanged and the per-directory merge in
        /// LoadOrders. Reset calls Change while already holding it, which works because lock is
        /// re-entrant on the same thread.
        /// </summary>
        private Object m_lock = new Object();

        /// <summary>
        /// Provides a managemnt for the management of all orders in the system.
        /// </summary>
        public OrderManagement()
        {
            // we set into default mode by creating an empty order
            if (this.currentOrder == null)
            {
                var noOrder = new Order(UserMessages.NO_ORDER);

                this.m_Orders.Add(noOrder);
                // currentOrder is still null here, so Change skips storing and finds the
                // placeholder just added, making it current and raising OrderChanged.
                this.Set(noOrder);
            }

            // The constructor returns before any directory is read, so until IsReady is true the
            // list may hold only the placeholder.
            Task.Run(() => LoadOrders());
        }

        public bool HasOrders
        {
            // More than one because the constructor seeds the list with the placeholder.
            get { return this.m_Orders.Count > 1; }
        }

        /// <summary>
        /// Example: with A current, Change("A") stores A and returns without an event. Change("B")
        /// for an unknown ID stores A, creates B through Add, makes B current and raises
        /// OrderChanged.
        /// </summary>
        public void Change(string orderID)
        {
            lock (m_lock)
            {
                // if no order data is provided we set to default mode
                if ((orderID == null) || (orderID == string.Empty))
                {
                    orderID = UserMessages.NO_ORDER;
                }

                // do not switch to the same order again
                if (this.Current != null)
                {
                    this.Current.Store();

                    if (this.Current.OrderID.Equals(orderID))
                    {
                        return;
                    }
                }

                // store old order, switch to new one
                var order = this.m_Orders.FirstOrDefault(p => orderID.Equals(p.OrderID));

                if (order != null)
                {
                    this.currentOrder = order;
                }
                else
                {
                    this.Add(orderID);
                }

                // Subscribers run on the caller's thread while m_lock is still held.
                OrderChanged(this.currentOrder); // notify subscribers
            }
        }

        /// <summary>
        /// Returns null for a null, empty or whitespace ID, when no order ID matches exactly
        /// (ordinal, case-sensitive), or if the lookup throws.
        /// </summary>
        public Order FindOrder(string orderID)
        {
            if (string.IsNullOrWhiteSpace(orderID))
                return null;

            try
            {
                var order = this.m_Orders.FirstOrDefault(p => orderID.Equals(p.OrderID));

                return order;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the "no order" flag
        /// </summary>
        public void Reset()
        {
            lock (m_lock)
            {
                // If no order has IsNoOrder set, FirstOrDefault gives null and Set leaves the
                // current order unchanged.
                this.Set(this.m_Orders.FirstOrDefault(p => p.IsNoOrder));
            }
        }

        /// <summary>
        /// Sets the specified order
        /// </summary>
        private void Set(Order order)
        {
            if (order == null)
            {
            }
            else
                this.Change(order.OrderID);
        }

        /// <summary>
        /// Retries the directory listing once a second for as long as it throws IOException; any
        /// other exception ends the task. A failure inside a single directory is logged and that
        /// directory is skipped.
        /// </summary>
        private void LoadOrders()
        {
            string[] directories;

            do
            {
                try
                {
                    directories = GetDirectories();
                }
                catch (System.IO.IOException)
                {
                    Thread.Sleep(1000); 
                    continue;
                }

                break;
            } while (true);

            var emptyOrders = new List<DirectoryInfo>();

            foreach (var dir in directories)
            {
                try
                {
                    var dirInfo = new DirectoryInfo(dir);

                    // Find out it is not TicketSystem Dir.
                    if (dirInfo.Name.Equals(nqDirectory.TicketSystem) || dirInfo.Name.Equals(nqDirectory.noOrder_subdir))
                    {
                        continue;
                    }

                    // restore everything and store into order cache
                    var order = Workflow.NetCounters.Order.Restore(dirInfo);

                    // Empty orders without subdirectories are collected and deleted after the loop
                    // instead of joining the list.
                    if (order.IsEmpty && dirInfo.GetDirectories().Length == 0)
                    {
                        emptyOrders.Add(dirInfo);
                        continue;
                    }

                    lock (m_lock)
                    {
                        var index = m_Orders.FindIndex(p => order.OrderID.Equals(p.OrderID));

                        if (index < 0)
                        {
                            m_Orders.Add(order);
                        }
                        else if (this.currentOrder == m_Orders[index])
                        {
                            // A reloaded order that replaces the current one also becomes current
                            // and is announced, so subscribers receive the new instance.
                            m_Orders[index] = order;
                            this.currentOrder = order;
                            OrderChanged(this.currentOrder); // notify subscribers
                        }
                        else
                        {
                            m_Orders[index] = order;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Error loading Order {0}", dir);
                }
            }

            DeleteEmptyOrderDirectories(emptyOrders);

            IsReady = true;
        }

        private static string[] GetDirectories()
        {
            var pathOrders = nqDirectory.PathOrders;

            try
            {
                // If PathOrders resolves to a symbolic link target, that target is listed instead;
                // any failure while resolving falls back to the configured path.
                var target = SymbolicLink.GetTarget(nqDirectory.PathOrders);

                if (target != null)
                {
                    pathOrders = target;
                }
            }
            catch
            {
            }

            return Directory.EnumerateDirectories(pathOrders).ToArray();
        }

        private void DeleteEmptyOrderDirectories(List<DirectoryInfo> dirs)
        {
            foreach (var dir in dirs)
            {
                try
                {
                    // Deletes recursively; a failure is logged and the next directory is still
                    // tried.
                    Directory.Delete(dir.FullName, true);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Could not delete empty order directory {0}", dir.Name);
                }
            }
        }

        /// <summary>
        /// Adds a new order to the system
        /// </summary>
        private void Add(string orderID)
        {
            // The new order becomes current as well as being appended; its only caller, Change,
            // holds m_lock.
            this.currentOrder = new Order(orderID);
            this.m_Orders.Add(this.currentOrder);
        }

        public void RemoteRollTicketChanged(TubeSystem.Objects.Orders.RollTicket data)
        {
            if (data == null)
            {
                return;
            }

            lock (m_lock)
            {
                var order = this.m_Orders.FirstOrDefault(p => p.OrderID == data.OrderID);

                if (order != null)
                {
                    // Searches the order's positions with the same ArticleID and their roll
                    // counters, taking the first roll for which IsSameRollAs holds. If no order or
                    // roll matches, nothing changes.
                    var ticket = order.OrderPositions.Where(s=>s.ArticleID == data.ArticleID)
                   .Select(s => s.RollCounters)
                   .SelectMany(x => x.Where(s => data.IsSameRollAs(s.Roll)))
                   .Select(s => s.Roll).FirstOrDefault();

                    if (ticket != null)
                    {
                        ticket.ChangeState(data.State);
                    }

                }
            }
        }

        /// <summary>
        /// Is called from the RuleController when a template has changed
        /// </summary>
        /// <param name="jobName">Name of the loaded template</param>
        public void OnTemplateChanged(string jobName)
        {
            // The placeholder order gets no template name; any other current order records it on
            // its current position.
            if (!Current.IsNoOrder)
            {
                Current.CurrentPosition.TemplateName = jobName;
            }
        }
    }
}

/*
 * Carries a storage directory together with a StoreIn kind, extended with an order, an article ID,
 * or a roll ticket. A null or empty directory reads as the assembly directory. The roll variant
 * takes its directory, article and kind from the ticket and creates the directory during
 * construction, logging a warning instead of throwing if that fails.
 */
using JalbeNix.ServiceRegistry;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow.NetCounters;
using NLog;
using System;
using System.IO;
using AuxiliaryFunctions.IO;

namespace Brilato.Core.Services
{
    public class StorageEventArgs : IStorageEventArgs
    {
        /// <summary>
        /// The path is stored as given; it need not exist yet.
        /// </summary>
        public StorageEventArgs(string path, StoreIn storageType)
        {
            Directory = path;
            StorageType = storageType;
        }

        public StoreIn StorageType { get; }

        public string Directory
        {
            // Falls back to the assembly directory only when no path is stored; a path that does
            // not exist yet is kept, so the storage creates it there.
            get
            {
                if (!string.IsNullOrEmpty(m_directory))
                {
                    return m_directory;
                }
                else
                {
                    return nqDirectory.AssemblyDirectory;
                }
            }
            private set
            {
                m_directory = value;
            }
        }

        private string m_directory;
    }

    public class OrderStorageEventArgs : StorageEventArgs
    {
        /// <summary>
        /// The storage kind is fixed to StoreIn.Order.
        /// </summary>
        public OrderStorageEventArgs(string path, IOrder order)
            : base(path, StoreIn.Order)
        {
            Order = order;
        }

        public string OrderID
        {
            get
            {
                // Read through Order on every access.
                return Order.OrderID;
            }
        }

        public IOrder Order
        {
            get;
            private set;
        }
    }
    #region Article Storage Event Args

    public class ArticleStorageEventArgs : StorageEventArgs, IArticleStorageEventArgs
    {
        /// <summary>
        /// Unlike the order variant, the caller chooses the storage kind.
        /// </summary>
        public ArticleStorageEventArgs(string path, string articleID, StoreIn storageType) : base(path, storageType)
        {
            ArticleID = articleID;
        }

        public string ArticleID
        {
            get;
            private set;
        }
    }

    public class RollStorageEventArgs : ArticleStorageEventArgs
    {
        /// <summary>
        /// Directory and article come from the ticket, with the kind fixed to StoreIn.Roll.
        /// </summary>
        public RollStorageEventArgs(IRollTicket rollTicket) : base(rollTicket.AbsoluteDirectory, rollTicket.ArticleID, StoreIn.Roll)
        {
            // Directory.CreateDirectory leaves an existing folder alone; any failure is logged and
            // construction still completes, so the args exist even when the folder does not.
            try
            {
                // make directory
                System.IO.Directory.CreateDirectory(rollTicket.AbsoluteDirectory);
            }
            catch (Exception e)
            {
                log.Warn(e, "Couldn't create roll directory {0}", rollTicket.AbsoluteDirectory);
            }

            this.rollTicket = rollTicket;
        }

        public string OrderName
        {
            get
            {
                // OrderName is the ticket's OrderID.
                return this.rollTicket.OrderID;
            }
        }

        public int RollNumber
        {
            get
            {
                return this.rollTicket.RollNumber;
            }
        }

        public string RollName
        {
            get
            {
                return this.rollTicket.RollID;
            }
        }

        public IRollTicket RollTicket => rollTicket;

        private static Logger log = LogManager.GetCurrentClassLogger();

        private IRollTicket rollTicket;
    }

    #endregion
}

/*
 * Keeps an observable list of roll ticket sources that mirrors the registered source infos, and
 * finds roll tickets across them. The info service is taken from the service registry when the
 * object is created. The constructor builds one source per existing info, then follows the
 * service's added and removed events to keep the list in step. Lookups either target one source by
 * name or walk the list in order, and the queue searched depends on the source kind and the
 * operation mode.
 */
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeSystem.Objects.Orders;

namespace TubeSystem.Workflow.DirectoryQueues
{
    /// <summary>
    /// Contain all sources will giving RollTicket and containing the folder fro queues
    /// </summary>
    public class RollTicketSources : TubeContracts.QLink.IRollTicketSources
    {
        #region private
        /// <summary>
        /// Walks the sources in list order and stops at the first roll found. A File source's queue
        /// is peeked directly. A Press source is cast to editor queues, and only its pending and
        /// skipped browsable queues are peeked, pending first. DbQuery sources yield no roll here.
        /// </summary>
        protected RollTicket GetFirstAvailableRoll()
        {
            RollTicket roll = null;
            foreach (RollTicketSource source in Sources)
            {
                switch (source.Info.SourceKind)
                {
                    case (SourceKind.File):
                        roll = ((WatchingDirectoryQueue)source.Queue).Peek();
                        break;

                    case (SourceKind.Press):
                        foreach (WatchingDirectoryQueue queue in ((EditorRollTicketQueues)source.Queue).BrowsableQueues)
                        {
                            if (queue.LinkedState == RollState.Pending || queue.LinkedState == RollState.Skipped)
                            {
                                roll = queue.Peek();
                                // This break leaves only the inner queue loop; the check after the
                                // switch ends the outer source loop.
                                if (roll != null)
                                    break;
                            }
                        }
                        break;

                    case (SourceKind.DbQuery):
                        // Nothing todo here
                        break;
                }
                if (roll != null)
                    break;
            }
            return roll;
        }

        /// <summary>
        /// Gets the RollTicket from queues
        /// </summary>
        /// <param name="rollID">Unique roll ID</param>
        /// <param name="machineName">Name of the source from they need RollTicket</param>
        /// <param name="mode">operator mode</param>
        /// <returns></returns>
        public RollTicket GetRollTicket(string rollID, string machineName, TubeContracts.Enums.QLinkOperationMode mode)
        {
            RollTicketSource source = null;
            // A name that is null, empty or unmatched falls through to a scan of the press and
            // DbQuery sources only, so File sources are reached only by name.
            if (!String.IsNullOrEmpty(machineName))
            {
                source = Sources.FirstOrDefault(p => p.Name == machineName);
            }

            if (source == null)
            {
                foreach (var s in Sources)
                {
                    // checking PRESS source and DEFERRED source
                    if (s.Info.SourceKind == SourceKind.Press || s.Info.SourceKind == SourceKind.DbQuery)
                    {
                        var ticket = GetRoll(s);
                        if (ticket != null)
                            return ticket;
                    }
                }
                return null;
            }
            else
            {
                return GetRoll(source);
            }

            // The mode picks the queue: Editor and Deferred look in pending, Rewinder in sealed.
            // The as-casts give null when the source's queue is not of that type, so such a source
            // yields no ticket. Editor queues derive from rewinder queues, so Rewinder mode also
            // works on press sources.
            RollTicket GetRoll(RollTicketSource src)
            {
                switch (mode)
                {
                    case QLinkOperationMode.Editor:
                    case QLinkOperationMode.Deferred:
                        return (src.Queue as EditorRollTicketQueues)?.Pending[rollID];
                    case QLinkOperationMode.Rewinder:
                        return (src.Queue as RewinderRollTicketQueues)?.Sealed[rollID];
                    default:
                        return null;
                }
            }
        }

        #endregion private

        #region protected

        /// <summary>
        /// Creates new instance of RollTicketSource from info
        /// </summary>
        /// <param name="info"></param>
        protected virtual void Add(IRollTicketSourceInfo info)
        {
            Sources.Add(new RollTicketSource(info));
        }

        #endregion protected

        #region public

        /// <summary>
        /// Contains all roll tickets sources
        /// </summary>
        public ObservableCollection<RollTicketSource> Sources { get; private set; } = new ObservableCollection<RollTicketSource>();

        #endregion public

        #region services

        /// <summary>
        /// Field initializers run before the constructor body, so the info service must already be
        /// registered when this object is created.
        /// </summary>
        private IRollTicketSourceInfoService m_SourceInfoService = ServiceExtensions.Services[ServiceType.RollTicketSourceInfo] as IRollTicketSourceInfoService;

        #endregion services

        public RollTicketSources()
        {
            foreach (var info in m_SourceInfoService.GetAllSourceInfos())
            {
                this.Add(info);
            }

            m_SourceInfoService.Added += SourceInfoService_Added;
            m_SourceInfoService.Removed += SourceInfoService_Removed;
        }

        public bool EventsEnabled
        {
            set
            {
                foreach (var source in Sources)
                    source.EventsEnabled = value;
            }
        }

        #region EventHandler

        private void SourceInfoService_Added(IRollTicketSourceInfo obj)
        {
            this.Add(obj);
            // Add is virtual and an override may not append, so the new source is looked up by
            // name instead of being assumed last. Events are switched on only for a source
            // actually found.
            var newSource = Sources.LastOrDefault(p => p.Name == obj.Name);
            if (newSource != null)
            {
                newSource.EventsEnabled = true;
            }
        }

        private void SourceInfoService_Removed(IRollTicketSourceInfo info)
        {
            var newSource = Sources.FirstOrDefault(p => p.Name == info.Name);
            if (newSource != null)
            {
                // Watcher events are turned off before the source leaves the list, so it stops
                // reporting changes once it is no longer listed.
                newSource.EventsEnabled = false;
                Sources.Remove(newSource);
            }
        }

        #endregion EventHandler
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AuxiliaryFunctions.IO;
using JalbeNix.ServiceRegistry;
using NLog;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow.DirectoryQueues;

namespace TubeSystem.Workflow.Archiving
{
    /// <summary>
    /// Takes the rolls that are done out of the orders folder: the finished rolls (the press puts
    /// them into the Finished queue when only archiving) and the deleted ones. Its archiving mode
    /// says what happens to a roll (ArchivingMode); a roll is archived by the archiver window, or in
    /// the background once it is older than the time it is kept for its reason (finished:
    /// prepared; deleted: error). No kept time set: the roll is only archived from the window.
    /// </summary>
    public class TicketArchiver : ITicketArchiver, IArchiverContext
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>How often the background pass looks for rolls old enough to archive.</summary>
        private static readonly TimeSpan PassInterval = TimeSpan.FromMinutes(1);

        private readonly WatchingDirectoryQueue m_Finished;
        private readonly WatchingDirectoryQueue m_Deleted;
        private readonly string m_ArchiveDirectory;
        private readonly ArchivingMode m_Mode;
        private readonly TimeSpan? m_KeepPrepared;
        private readonly TimeSpan? m_KeepError;
        private readonly IArchiverStrategy m_Strategy;
        private readonly ManualResetEvent m_Stop = new ManualResetEvent(false);

        /// <summary>
        /// The rolls of the Finished and Deleted queues under ordersDirectory go into
        /// archiveDirectory by mode; keepPrepared and keepError are how long a finished or a
        /// deleted roll stays before the background pass archives it (null: not by age).
        /// </summary>
        public TicketArchiver(string ordersDirectory, string archiveDirectory, ArchivingMode mode, TimeSpan? keepPrepared, TimeSpan? keepError)
        {
            m_ArchiveDirectory = archiveDirectory;
            m_Mode = mode;
            m_KeepPrepared = keepPrepared;
            m_KeepError = keepError;
            m_Strategy = mode == ArchivingMode.None ? null : ArchiverStrategyFactory.CreateArchiverStrategy(mode);
            // The press and the editor write these queues; the watchers keep the lists up to date.
            m_Finished = new WatchingDirectoryQueue(ordersDirectory, Directories.PathTicketQueueFinished, RollState.Finished) { EventsEnabled = true };
            m_Deleted = new WatchingDirectoryQueue(ordersDirectory, Directories.PathTicketQueueDeleted, RollState.Deleted) { EventsEnabled = true };
            this.Register();
            new Thread(ArchivePasses) { Name = "Ticket archiver", IsBackground = true }.Start();
        }

        public ServiceType ServiceType => ServiceType.TicketArchiver;

        /// <summary>
        /// The rolls waiting in the queues (not those already archived), each with the mode it
        /// would be archived in (None where it can't be). Waits until the queues have been read.
        /// </summary>
        public IEnumerable<TubeContracts.QLink.IRollTicket> ListArchiveTickets()
        {
            SpinWait.SpinUntil(() => m_Finished.IsReady && m_Deleted.IsReady);
            return WaitingRolls().Select(roll => new ArchivingInfo(this, roll)).ToList();
        }

        public void Stop()
        {
            m_Stop.Set();
        }

        /// <summary>
        /// Archives the roll by the mode, without looking at its age. Move ("Archive"): the roll
        /// folder goes into the archive and the ticket in it says Archived. Enqueue ("Move"): the
        /// roll folder goes into the archive and its ticket into the archive's Finished queue.
        /// Delete: folder and ticket are deleted. Export: the folder is copied into the archive and
        /// the ticket stays, saying Archived. In each case the ticket leaves the list.
        /// </summary>
        public bool Archive(RollTicket roll)
        {
            if (!CanArchive(roll, false))
                return false;
            var ticketPath = Path.Combine(roll.DeserializedFrom, roll.FileNameWithoutExt + RollTicket.FileExtension);
            try
            {
                if (!m_Strategy.Archive(roll, m_ArchiveDirectory))
                    return false;
                switch (m_Mode)
                {
                    case ArchivingMode.Move:
                    case ArchivingMode.Enqueue:
                        // The roll folder is now archive\order\roll, where the ticket finds it from
                        // the archive's queue folder (..\..\order\roll).
                        var archiveQueue = Path.Combine(m_ArchiveDirectory, Directories.PathTicketQueueFinished);
                        roll.DeserializedFrom = archiveQueue;
                        if (m_Mode == ArchivingMode.Move)
                            roll.ChangeState(RollState.Archived);
                        else
                        {
                            Directory.CreateDirectory(archiveQueue);
                            roll.StoreTicket(Path.Combine(archiveQueue, roll.FileNameWithoutExt + RollTicket.FileExtension));
                        }
                        roll.BackUpToDataDirectory();
                        File.Delete(ticketPath);
                        break;
                    case ArchivingMode.Delete:
                        File.Delete(ticketPath);
                        break;
                    case ArchivingMode.Export:
                        roll.ChangeState(RollState.Archived);
                        roll.StoreTicket(ticketPath);
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Roll {0} could not be archived ({1})", roll, m_Mode);
                return false;
            }
            finally
            {
                m_Finished.ForceUpdate();
                m_Deleted.ForceUpdate();
            }
            log.Info("Roll {0} archived ({1})", roll, m_Mode);
            return true;
        }

        /// <summary>
        /// The reason is the roll's state: finished (prepared) or deleted (error). With checkDate
        /// the roll must have been in it for the time kept for that reason; Enqueue moves at once.
        /// </summary>
        public bool CanArchive(RollTicket roll, bool checkDate = true)
        {
            var (prepared, error, mode) = GetArchivingInfo(roll);
            if (mode == ArchivingMode.None || (prepared == null && error == null))
                return false;
            if (checkDate && mode != ArchivingMode.Enqueue)
            {
                var keep = prepared != null ? m_KeepPrepared : m_KeepError;
                if (keep == null || (prepared ?? error) < keep)
                    return false;
            }
            return m_Strategy.CanArchive(roll, m_ArchiveDirectory);
        }

        /// <summary>
        /// How long the roll has been finished (prepared) or deleted (error) - null for the reason
        /// it is not in - and the mode.
        /// </summary>
        public (TimeSpan?, TimeSpan?, ArchivingMode) GetArchivingInfo(RollTicket roll)
        {
            var now = DateTime.Now;
            TimeSpan? prepared = roll.State == RollState.Finished ? now - roll.FinishedTime : (TimeSpan?)null;
            TimeSpan? error = roll.State == RollState.Deleted ? now - roll.DeletedTime : (TimeSpan?)null;
            return (prepared, error, m_Mode);
        }

        private IEnumerable<RollTicket> WaitingRolls()
        {
            return m_Finished.GetRollTickets().Concat(m_Deleted.GetRollTickets()).Where(roll => roll.State != RollState.Archived);
        }

        /// <summary>
        /// Archives the rolls that are old enough, once a minute, until Stop.
        /// </summary>
        private void ArchivePasses()
        {
            while (!m_Stop.WaitOne(PassInterval))
            {
                foreach (var roll in WaitingRolls())
                {
                    if (CanArchive(roll))
                        Archive(roll);
                }
            }
        }

        /// <summary>
        /// A waiting roll as the archiver window lists it: the ticket's fields (and the size of
        /// its folder), the mode it would be archived in (None: it can't be), and Archive.
        /// </summary>
        public class ArchivingInfo : RollTicket
        {
            private readonly TicketArchiver m_Archiver;
            private readonly RollTicket m_Roll;

            internal ArchivingInfo(TicketArchiver archiver, RollTicket roll)
            {
                m_Archiver = archiver;
                m_Roll = roll;
                Load(roll.Store());
                UpdateRollSize();
                ArchiveMode = archiver.CanArchive(roll, false) ? archiver.m_Mode : ArchivingMode.None;
            }

            public ArchivingMode ArchiveMode { get; }

            public bool Archive()
            {
                return m_Archiver.Archive(m_Roll);
            }
        }
    }
}

/*
 * Keeps a press's three directory queues under the orders path: production, pending and finished.
 * For a QLink press, the constructor first creates or checks the orders directory as a symbolic
 * link and logs its target; it then builds the queues. StartNewRoll puts a roll into production.
 * FinishRoll moves it to pending, or to finished when only archiving. RestoreProduction finishes
 * rolls left in production at startup, on a background task. IsReady stays false until that
 * restore has completed and all three queues are ready.
 */
using AuxiliaryFunctions.IO;
using AuxiliaryFunctions;
using NLog;
using System;
using TubeSystem.Objects.Orders;
using System.IO;
using System.Threading.Tasks;
using JalbeNix.ServiceRegistry;
using System.Threading;

namespace TubeSystem.Workflow.DirectoryQueues
{
    public class PressRollTicketQueues
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private WatchingDirectoryQueue pending;
        private WatchingDirectoryQueue productionQueue;
        private WatchingDirectoryQueue finished;
        private bool m_deleteCrashedTickets;
        /// <summary>
        /// IsReady depends on cleaned, which only RestoreProduction sets, so IsReady stays false
        /// until RestoreProduction is called.
        /// </summary>
        public bool IsReady
        {
            get
            {
                return pending.IsReady
                    && productionQueue.IsReady
                    && finished.IsReady
                    && cleaned;
            }
        }
        private bool cleaned = false;



        public PressRollTicketQueues(bool isQLinkPress)
        {
            try
            {
                if(isQLinkPress)
                {
                    if (!Directory.Exists(Directories.PathOrders))
                    {
                        // Creates a directory symbolic link through cmd mklink. A non-zero exit
                        // code is only logged, and construction goes on.
                        var exitCode = Processes.RunAndWait("cmd", $"/c mklink /d \"{Directories.PathOrders}\" \"{Directories.DefaultSymlinkTargetOrders}\"", true);
                        if (exitCode != 0)
                            log.Warn("Error creating symlink for {0} pointing to {1}. ExitCode={2}", Directories.PathOrders, Directories.DefaultSymlinkTargetOrders, exitCode);
                    }
                    else
                    {
                        // A null target means the orders path is a plain directory, not a link.
                        var target = SymbolicLink.GetTarget(Directories.PathOrders);
                        if (target == null)
                            log.Warn("QLink is working on a local directory instead of a link to QLinkNAS");
                        else
                        {
                            // Only a target that parses to an IPv4 host is checked for loopback;
                            // any other target is logged as unknown.
                            if (Uri.TryCreate(target, UriKind.RelativeOrAbsolute, out var targetUri)
                                && targetUri.HostNameType == UriHostNameType.IPv4
                                && !string.IsNullOrWhiteSpace(targetUri.Host))
                            {
                                if (targetUri.IsLoopback)
                                    log.Warn("{0} is pointing to loopback device instead to QLinkNAS: target= {1}", Directories.PathOrders, target);
                                else
                                    log.Info("{0} pointing to {1}", Directories.PathOrders, target);
                            }
                            else
                                log.Info("{0} pointing to target with unknown ip: {1}", Directories.PathOrders, target);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Link errors are only logged, and the queues below are still built.
                log.Warn(ex, "Error creating/checking symlink for {0}, which normally should be linked to QLinkNAS {1}",
                    Directories.PathOrders,
                    Directories.DefaultSymlinkTargetOrders);
            }
            var queuePath = Directories.PathOrders;
            var qLinkExperimentalSettings = ServiceExtensions.Settings?[SettingsType.qLinkExperimental] as TubeContracts.Configuration.IRollMapSettings;
            // A negative FlushIntervalSeconds turns on deleting crashed tickets. Without the
            // settings it stays off, and only the production queue receives the flag.
            m_deleteCrashedTickets = qLinkExperimentalSettings != null && qLinkExperimentalSettings.FlushIntervalSeconds < 0;

            productionQueue = new WatchingDirectoryQueue(queuePath, Directories.PathTicketQueueProduction, RollState.InProduction, m_deleteCrashedTickets);
            pending = new WatchingDirectoryQueue(queuePath, Directories.PathTicketQueuePending, RollState.Pending, false);
            finished = new WatchingDirectoryQueue(queuePath, Directories.PathTicketQueueFinished, RollState.Finished, false);
        }



        public void FinishRoll(RollTicket roll, bool correctDirectoryName, bool archiveOnly)
        {
            // The hash is refreshed before the move, so the moved ticket carries its current hash.
            roll.UpdateHash();
            try
            {
                if (correctDirectoryName)
                {
                    var RollUserList = new RollUserList(roll);
                    // The exclusive elevation has a 0 timeout. If it is not granted, the directory
                    // name stays uncorrected, but the roll still moves.
                    if (RollUserList.ElevateToExclusive("TubeScanRollCreator", 0))
                    {
                        roll.CorrectDirectoryName();
                    }
                }
                // When archiveOnly is set, the roll skips pending and goes straight to finished.
                productionQueue.Move(roll, archiveOnly ? finished : pending);
            }
            finally
            {
                // The unregister sits in finally, so it runs even when the move throws. It waits
                // up to 3000 ms and is attempted whether or not the elevation succeeded; a failure
                // is only logged.
                if (correctDirectoryName)
                {
                    var RollUserList = new RollUserList(roll);
                    if (!RollUserList.Unregister("TubeScanRollCreator", 3000))
                    {
                        log.Warn("Couldn't unregister {0} for roll {1}", "TubeScanRollCreator", roll.RollUniqueID);
                    }
                }
            }
        }

        public void RestoreProduction(bool archiveOnly, Func<RollTicket, bool> CanFinish)
        {
            // When crashed tickets are deleted, nothing is restored, and readiness is granted at
            // once.
            if (m_deleteCrashedTickets)
                cleaned = true;
            else
                //NOTE:we need to restore all tickets which aren't finished to pending on startup
                Task.Run(() => 
                {
                    try
                    {
                    while (!productionQueue.IsReady
                        || !pending.IsReady
                        || !finished.IsReady)
                        Thread.Sleep(200);
                    // The process life ticker is obtained for the ticket lock directory before any
                    // production ticket is touched.
                    PIDLifeTicker.GetLifeTicker(Path.Combine(Directories.PathOrders, Directories.PathTicketLocks));
                    // ForceUpdate is retried every 100 ms until it returns true, so the listing
                    // below reflects the directory.
                    while (!productionQueue.ForceUpdate())
                        Thread.Sleep(100);
                    // CanFinish decides for each ticket; rejected tickets stay in production.
                    // Accepted ones are finished with directory-name correction on.
                    foreach (var inProductionTicket in productionQueue.GetRollTickets())
                        if (CanFinish(inProductionTicket))
                        {
                            log.Warn("Finishing unfinished production roll on startup {0}. ", inProductionTicket);
                            FinishRoll(inProductionTicket, true, archiveOnly);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex, "Error restoring production rolls on startup");
                    }
                    finally
                    {
                        // Set in finally, so IsReady can still become true after the restore
                        // throws.
                        cleaned = true;
                    }
                });
        }

        /// <summary>
        /// Starting a roll touches only the production queue; the roll leaves it through
        /// FinishRoll.
        /// </summary>
        public void StartNewRoll(RollTicket roll)
        {
            productionQueue.Enqueue(roll);
            productionQueue.Add(roll);
        }
    }
}

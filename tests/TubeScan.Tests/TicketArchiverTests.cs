/*
 * Checks archiving of a finished roll. FinishedRoll builds an order folder under a per-instance
 * temp directory, writes a three-byte roll file and moves the roll's ticket from the production
 * queue into the finished queue. Each test then constructs a TicketArchiver over Orders and
 * Archive, and constructing one makes it available from the service registry. Dispose stops and
 * unregisters whatever archiver is registered, then deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using JalbeNix.ServiceRegistry;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow.Archiving;
using TubeSystem.Workflow.DirectoryQueues;
using TubeSystem.Workflow.NetCounters;
using Xunit;
using static AuxiliaryFunctions.IO.Directories;

namespace TubeScan.Tests
{
    public class TicketArchiverTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid gives each test instance its own tree, so the queues and the archive never
        /// see another test's rolls.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "TicketArchiverTests_" + Guid.NewGuid().ToString("N"));
        private string Orders => Path.Combine(dir, "Orders");
        private string Archive => Path.Combine(dir, "Archive");

        public void Dispose()
        {
            // The pattern match skips cleanup when no archiver is registered.
            if (ServiceExtensions.Services[ServiceType.TicketArchiver] is TicketArchiver archiver)
            {
                archiver.Stop();
                archiver.Unregister();
            }
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        /// <summary>
        /// A roll recorded in the orders folder (order\roll, the ticket's ..\..\order\roll in this
        /// platform's separators) and finished into the Finished queue, as the press finishes it.
        /// </summary>
        private RollTicket FinishedRoll()
        {
            var production = new WatchingDirectoryQueue(Orders, PathTicketQueueProduction, RollState.InProduction);
            var finished = new WatchingDirectoryQueue(Orders, PathTicketQueueFinished, RollState.Finished);
            // Waits up to ten seconds for both queue watchers; the result is not checked.
            SpinWait.SpinUntil(() => production.IsReady && finished.IsReady, 10000);
            var order = new Order("4711");
            order.AddPosition("Label A", "JobA");
            var roll = new RollTicket("SN42", "Press 1", true, order, "R 7", Orders, production.QueuePath, "JobA");
            // Set before AbsoluteDirectory is read, so the roll data lands in Orders\4711\<roll
            // name>.
            roll.RelativeDirectory = Path.Combine("..", "..", "4711", roll.FileNameWithoutExt);
            Directory.CreateDirectory(roll.AbsoluteDirectory);
            // Three bytes, which the archiver reports as RollSize 3.
            File.WriteAllBytes(Path.Combine(roll.AbsoluteDirectory, "rollmap.tdf"), new byte[] { 1, 2, 3 });
            production.Enqueue(roll);
            production.Move(roll, finished);
            Directory.CreateDirectory(Archive);
            return roll;
        }

        [Fact]
        public void FinishedRollArchivedFromTheListMovesIntoTheArchiveAndItsTicketSaysArchived()
        {
            var roll = FinishedRoll();
            var rollDirectory = roll.AbsoluteDirectory;
            // The instance is not kept; the test reaches it through the registry instead.
            new TicketArchiver(Orders, Archive, ArchivingMode.Move, null, null);
            var archiver = (ITicketArchiver)ServiceExtensions.Services[ServiceType.TicketArchiver];

            var info = archiver.ListArchiveTickets().Cast<TicketArchiver.ArchivingInfo>().Single();
            // Comparing tuples reports all three values in one failure message.
            Assert.Equal((roll.RollUniqueID, ArchivingMode.Move, 3L), (info.RollUniqueID, info.ArchiveMode, info.RollSize));
            Assert.True(info.Archive());

            // The archive keeps the order\roll layout of the orders folder.
            var archived = Path.Combine(Archive, "4711", roll.FileNameWithoutExt);
            Assert.False(Directory.Exists(rollDirectory));
            Assert.True(File.Exists(Path.Combine(archived, "rollmap.tdf")));
            // The ticket moves with the roll folder and is saved with state Archived.
            Assert.Equal(RollState.Archived, RollTicketExtensions.LoadTicket(Path.Combine(archived, roll.FileNameWithoutExt + RollTicket.FileExtension)).State);
            Assert.Empty(Directory.GetFiles(Path.Combine(Orders, PathTicketQueueFinished)));
            Assert.Empty(archiver.ListArchiveTickets());
        }

        [Fact]
        public void RollIsArchivedByAgeOnlyAfterTheTimeKeptForItUnlessEnqueued()
        {
            var roll = FinishedRoll();

            // Each call builds a new archiver and stops it at once, so only CanArchive decides.
            bool ByAge(ArchivingMode mode, TimeSpan? keepPrepared, TimeSpan? keepError)
            {
                var archiver = new TicketArchiver(Orders, Archive, mode, keepPrepared, keepError);
                archiver.Stop();
                return archiver.CanArchive(roll);
            }

            // Kept for one day, a roll that has just finished is not due; kept for zero time, it
            // is.
            Assert.False(ByAge(ArchivingMode.Move, TimeSpan.FromDays(1), null));
            Assert.True(ByAge(ArchivingMode.Move, TimeSpan.Zero, null));
            // With only the error time given, the roll is not archived by age.
            Assert.False(ByAge(ArchivingMode.Move, null, TimeSpan.Zero));
            // In Enqueue mode the one-day keep does not hold the roll back.
            Assert.True(ByAge(ArchivingMode.Enqueue, TimeSpan.FromDays(1), null));
        }
    }
}

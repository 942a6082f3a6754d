/*
 * Tests roll tickets in temporary folders. The tests cover storing and reloading a ticket, cloning
 * it, moving it through the editor's ticket queues, and offering a pending ticket from a press
 * source. They also restore an order from stored tickets, check the writer and exclusive user
 * rules, and check that a hash not matching the roll is refused. Each test instance gets its own
 * folder under the temp path, which Dispose removes. NewRoll builds the same one-position order
 * and ticket for every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;
using TubeContracts.QLink;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;
using TubeSystem.Workflow.DirectoryQueues;
using TubeSystem.Workflow.NetCounters;
using Xunit;
using RollTicketUsage = TubeSystem.Objects.Orders.RollTicketUsage;

namespace TubeScan.Tests
{
    public class RollTicketTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps the folders apart, and xUnit makes a new instance, and so a new folder,
        /// for each test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "RollTicketTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Some tests never create the folder, so it is deleted only when it is present.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        private RollTicket NewRoll(string ticketDirectory)
        {
            var order = new Order("4711");
            order.AddPosition("Label A", "JobA");
            // Roll ID "R 7" on "Press 1" for order "4711". The default directory lies under dir,
            // and the ticket directory is the caller's choice.
            return new RollTicket("SN42", "Press 1", true, order, "R 7", Path.Combine(dir, "default"), ticketDirectory, "JobA");
        }

        [Fact]
        public void TicketStoredAndRestoredKeepsItsFields()
        {
            var roll = NewRoll(dir);
            // These come back as RepeatCounter 120, DefectCounter 7 and InspectionOffCounter 3.
            roll.UpdateCounter(120, 7, 3);
            roll.RepeatConfig = new RepeatConfig(500, 1000, 0, 300, 2048, 0.15, 2, 1, false, null, 0, 0, true);
            // Only lane 1 changes; lane 0 reads back as Processing.
            roll.ChangeLaneState(1, LaneProcessingState.Waste);
            roll.ChangeState(RollState.Sealed);
            var path = Path.Combine(dir, roll.FileNameWithoutExt + RollTicket.FileExtension);
            Directory.CreateDirectory(dir);

            roll.StoreTicket(path);
            var read = RollTicketExtensions.LoadTicket(path);

            Assert.Equal("R 7", read.RollID);
            // The file name replaces the space of the roll ID with an underscore and appends the
            // creation time, so "R 7" gives "R_7_" followed by the formatted time.
            Assert.Equal("R_7_" + roll.CreationTime.ToString(AuxiliaryFunctions.IO.Files.CasualDateTimeFormat), read.FileNameWithoutExt);
            Assert.Equal(roll.RollUniqueID, read.RollUniqueID);
            Assert.StartsWith("SN42_", read.RollUniqueID);
            Assert.Equal(("4711", "Label A", "JobA", 1, 1), (read.OrderID, read.ArticleID, read.TemplateName, read.OrderPosition, read.RollNumber));
            Assert.Equal((120, 7, 3), (read.RepeatCounter, read.DefectCounter, read.InspectionOffCounter));
            Assert.Equal(roll.RelativeDirectory, read.RelativeDirectory);
            Assert.Equal(new[] { LaneProcessingState.Processing, LaneProcessingState.Waste }, read.LaneStates);
            Assert.Equal((2, 500.0), (read.RepeatConfig.LaneCount, read.RepeatConfig.RepeatHeightMM));
            Assert.Equal(RollState.Sealed, read.State);
            Assert.Equal(roll.SealedTime, read.SealedTime);
            // DeserializedFrom is the folder the ticket was read from, not the file path.
            Assert.Equal(dir, read.DeserializedFrom);
        }

        [Fact]
        public void TicketCopyKeepsTemplateAndLostMeters()
        {
            var roll = NewRoll(dir);
            roll.LostMeters = 12.5;

            var copy = roll.Clone();

            Assert.Equal(("JobA", 12.5), (copy.TemplateName, copy.LostMeters));
        }

        [Fact]
        public void TicketMovedThroughTheQueuesEndsInTheRightFolders()
        {
            var queues = new EditorRollTicketQueues(dir, "Editor");
            var all = new[] { queues.Pending, queues.Skipped, queues.Production, queues.Sealed, queues.Deleted, queues.Finished };
            // Waits up to ten seconds for all six queues to report ready; the result of the wait
            // is not checked.
            SpinWait.SpinUntil(() => all.All(q => q.IsReady), 10000);
            // The roll's ticket directory is the production queue's folder, where the roll starts.
            var roll = NewRoll(queues.Production.QueuePath);
            queues.Production.Enqueue(roll);
            queues.Production.Add(roll);

            // The ticket goes from Production to Pending to Sealed to Finished, and only the
            // finished folder may hold a ticket file afterwards.
            queues.Production.Move(roll, queues.Pending);
            queues.Pending.Move(roll, queues.Sealed);
            queues.Sealed.Move(roll, queues.Finished);

            string[] Tickets(WatchingDirectoryQueue q) => Directory.GetFiles(q.QueuePath, "*" + RollTicket.FileExtension);
            Assert.Single(Tickets(queues.Finished));
            Assert.Empty(Tickets(queues.Production).Concat(Tickets(queues.Pending)).Concat(Tickets(queues.Sealed)));
            Assert.True(queues.Finished.Contains(roll));
            Assert.False(queues.Sealed.Contains(roll));
            // A separate queue on the finished folder reads the tickets from disk, so the state
            // and a non-default pending time are checked as written rather than as held in memory.
            var stored = new WatchingDirectoryQueue(dir, AuxiliaryFunctions.IO.Directories.PathTicketQueueFinished, RollState.Finished);
            Assert.True(stored.ForceUpdate());
            Assert.Equal(RollState.Finished, stored[roll.RollUniqueID].State);
            Assert.NotEqual(default(DateTime), stored[roll.RollUniqueID].PendingTime);
        }

        [Fact]
        public void PressSourceOffersTheFirstPendingRoll()
        {
            var roll = NewRoll(dir);
            var pending = Path.Combine(dir, AuxiliaryFunctions.IO.Directories.PathTicketQueuePending);
            Directory.CreateDirectory(pending);
            roll.StoreTicket(Path.Combine(pending, roll.FileNameWithoutExt + RollTicket.FileExtension));
            using (var services = new RegisteredServices())
            {
                // The service registers itself when constructed, and Create keeps the one it
                // replaces so the using block can restore it.
                var infos = services.Create(ServiceType.RollTicketSourceInfo, () => new RollTicketSourceInfoService());
                var sources = new EditorRollTicketSources();

                Assert.True(infos.Add(new RollTicketSourceInfo("Press 1", dir, SourceKind.Press, true)));
                Assert.True(sources.HasLocalPress);
                // The pending ticket is picked up asynchronously, so the test polls for up to ten
                // seconds.
                Assert.True(SpinWait.SpinUntil(() => sources.GetFirstPending() != null, 10000));
                Assert.Equal(roll.RollUniqueID, sources.GetFirstPending().RollUniqueID);
                // Events are switched off before the using block restores the former services.
                sources.EventsEnabled = false;
            }
        }

        [Fact]
        public void OrderRestoredFromItsFolderCountsTheRollsOfItsPositions()
        {
            var orderDir = Path.Combine(dir, "4711");
            // Two rolls of the same position: numbers 1 and 2, IDs SN42_0 and SN42_1, 100 repeats
            // each, and 0 and 10 defects. Each ticket goes in its own subfolder.
            for (int i = 0; i < 2; i++)
            {
                var roll = NewRoll(dir);
                roll.RollNumber = i + 1;
                roll.RollUniqueID = "SN42_" + i;
                roll.UpdateCounter(100, 10 * i, 0);
                Directory.CreateDirectory(Path.Combine(orderDir, "roll" + i));
                roll.StoreTicket(Path.Combine(orderDir, "roll" + i, roll.FileNameWithoutExt + RollTicket.FileExtension));
            }

            var order = Order.Restore(new DirectoryInfo(orderDir));

            Assert.Equal("4711", order.OrderID);
            Assert.Equal(2, order.GetRollCount("Label A"));
            Assert.Equal(2, order.CurrentPosition.CurrentRollCount);
            // The totals add up over both tickets: 100 + 100 = 200 repeats and 0 + 10 = 10
            // defective ones.
            Assert.Equal((200L, 10L), (order.OrderCounter.TotalRepeatCounter, order.OrderCounter.InspectionDefectiveRepeatCounter));
        }

        [Fact]
        public void SecondWriterOfARollIsRefusedUntilTheFirstLeaves()
        {
            var roll = NewRoll(dir);
            var users = new RollUserList(roll);

            // One writer at a time: while the first holds the roll, a second writer and an
            // exclusive user are refused. Once the first unregisters, the exclusive user is
            // accepted.
            Assert.True(users.RegisterWriter("TubeScanRollCreator", 0));
            Assert.False(users.RegisterWriter("Editor", 0));
            Assert.False(users.RegisterExclusive("RollSigning", 0));
            Assert.True(users.Unregister("TubeScanRollCreator", 0));
            Assert.True(users.RegisterExclusive("RollSigning", 0));
        }

        [Fact]
        public void UnlicensedSignatureIsRefusedAndAForeignOneRevoked()
        {
            var roll = NewRoll(dir);
            Directory.CreateDirectory(roll.AbsoluteDirectory);
            // A three-byte roll file together with a hash that does not belong to it makes the
            // ticket invalid. The failed update lowers the usage to Denied and clears the hash.
            File.WriteAllBytes(Path.Combine(roll.AbsoluteDirectory, "rollmap.tdf"), new byte[] { 1, 2, 3 });
            roll.AllowedUsage = RollTicketUsage.Editable;
            roll.RollHash = "00-11-22";

            Assert.False(roll.IsValid);
            Assert.False(roll.TryUpdateHash(RollTicketUsage.Editable));
            Assert.Equal(RollTicketUsage.Denied, roll.AllowedUsage);
            Assert.Null(roll.RollHash);
        }
    }
}

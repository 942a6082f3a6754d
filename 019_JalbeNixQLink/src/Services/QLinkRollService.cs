/*
 * Signs roll tickets for a given usage and exports rolls to a folder the user picks. Sign skips
 * rolls that are null, empty or in production. Otherwise it takes an exclusive "RollSigning"
 * registration on the roll, updates the hash and writes the ticket back, then unregisters. Export
 * totals the roll sizes and asks for confirmation above 0.5 GB, then asks for a folder. It then
 * archives the rolls on a background task in parallel batches, reporting progress through a wait
 * screen and a counter shared under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JalbeNix.ServiceRegistry;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

using NLog;
using TubeWpfControls.Utilities;

using AuxiliaryFunctions;
using AuxiliaryFunctions.Extensions;
using AuxiliaryFunctions.IO;
using TubeSystem;
using TubeSystem.Objects.Orders;
using TubeSystem.Objects;
using TubeSystem.Workflow;
using TubeSystem.Workflow.Archiving;
using TubeContracts.QLink;
using TubeContracts.Infrastructure;
using TubeContracts;
using TubeContracts.Enums;
using System.Runtime.CompilerServices;
using IRollTicket = TubeContracts.QLink.IRollTicket;

namespace JalbeNix.QLink.Services
{
  public class QLinkRollService : IService, IQLinkRollService
  {
    static Logger log = LogManager.GetCurrentClassLogger();

    public QLinkRollService() : base()
    {
      this.Register();
    }

    public ServiceType ServiceType => ServiceType.QLinkRoll;

    /// <summary>
    /// Rolls are signed one after another, and a roll that fails a check is only logged, so the
    /// remaining rolls are still signed.
    /// </summary>
    public void Sign(IEnumerable<IRollTicket> rolls, RollTicketUsage usage)
    {
      foreach(IRollTicket roll in rolls)
      {
        Sign(roll, usage);
      }
    }

    public void Sign(IRollTicket roll, RollTicketUsage usage)
    {
      var message = string.Empty;
      // The checks run in this order, so a null roll never reaches IsEmpty, and only the first
      // matching reason is logged.
      if (roll == null)
      {
        message = "was null";
      }
      else if (roll.IsEmpty)
      {
        message = "was empty";
      }
      else if (roll.IsInProduction)
      {
        message = $"'{roll}' was in production";
      }

      if (!string.IsNullOrWhiteSpace(message))
      {
        log.Info($"Could not sign to be '{usage}', because roll {message}.");
        return;
      }

      var user = new RollUserList(roll);
      // Signing goes ahead only when the exclusive registration succeeds; otherwise the ticket is
      // left unchanged.
      if (user.RegisterExclusive("RollSigning", 0))
      {
        if (roll.TryUpdateHash(usage))
        {
          try
          {
            ((RollTicket)roll).StoreTicket(Path.Combine(roll.DeserializedFrom, roll.FileNameWithoutExt + ".item"));
            log.Info($"Signed roll '{roll}' for {usage}.");
          }
          catch (Exception ex)
          {
            log.Info(ex, $"Could not sign roll '{roll}' to be '{usage}'.");
          }
        }
      }
      // Runs whether or not registration or signing succeeded.
      user.Unregister("RollSigning", 3000);
    }

    public void Export(IEnumerable<IRollTicket> rolls, bool useWaitScreen)
    {
      RollExporter.Export(rolls, useWaitScreen);
    }

    public void Export(IRollTicket roll, bool useWaitScreen)
    {
      // Wrapping the single roll sends it through the same size check and export path as a list.
      RollExporter.Export(new List<IRollTicket>() { roll }, useWaitScreen);
    }
  }

  class RollExporter
  {
    static IWaitScreenService m_WaitScreenService => ServiceExtensions.Services[ServiceType.WaitScreen] as IWaitScreenService;

    /// <summary>
    /// Shared by every export and reset to zero when each export starts.
    /// </summary>
    static int s_FinishedworkItemCount = 0;
    static object s_MultipleLock = new object();

    static IArchiverStrategy m_ExportStrategy = ArchiverStrategyFactory.CreateArchiverStrategy(ArchivingMode.Export);

    private class State
    {
      public State(IRollTicket roll, string dest, int waitScreenHandle, ManualResetEvent manualResetEvent)
      {
        Roll = roll;
        Destination = dest;
        WaitScreenHandle = waitScreenHandle;
        ManualEvent = manualResetEvent;
      }

      public IRollTicket Roll { get; }

      public string Destination { get; }

      public int WaitScreenHandle { get; }

      public ManualResetEvent ManualEvent { get; }
    }

    private static Logger log = LogManager.GetCurrentClassLogger();

    public static void Export(IEnumerable<IRollTicket> rolls, bool useWaitScreen)
    {
      // Each roll's size is refreshed before it is read, and the byte total is converted to
      // gigabytes.
      var totalGb = rolls.Sum(r =>
      {
        r.UpdateRollSize();
        return r.RollSize;
      }).BytesToSize(SizeUnit.GB, -1).Item1;

      // At or below 0.5 GB the export starts without asking. Above it, 0.7 GB is shown as 716.8MB
      // and 2.3 GB as 2.3GB, and the export runs from the confirmation callback.
      if (totalGb > 0.5)
      {
        (double size, SizeUnit unit) = totalGb < 1.0 ? (totalGb * 1024, SizeUnit.MB) : (totalGb, SizeUnit.GB);

        InteractionWindow.Show($"Roll(s) with a total size of {size:N1}{unit} selected.\n\n" +
        "Do you really want to export the roll(s)? This process may take some time.",
        () => ExportRolls(rolls, useWaitScreen), null, true, true, InteractionWindowStatus.None);
      }
      else
      {
        ExportRolls(rolls, useWaitScreen);
      }
    }

    private static void ExportRolls(IEnumerable<IRollTicket> rolls, bool useWaitScreen)
    {
      // When the folder dialog is cancelled, nothing is exported and no task starts.
      if (TryGetDestinationPath(out string dest))
      {
        // The dialog above runs on the calling thread, but the archiving runs on the thread pool,
        // so the caller returns at once.
        Task.Run(() =>
        {
          var rollCount = rolls.Count();
          // Without a wait screen, int.MinValue is used as the handle and is still passed to
          // ReportProgress and CloseWaitScreen.
          var waitScreenHandle = useWaitScreen ? m_WaitScreenService.RegisterHourGlass() : int.MinValue;
          lock (s_MultipleLock)
          {
            s_FinishedworkItemCount = 0;
          }

          try
          {
          // Each batch of up to eight rolls is archived in parallel and finishes before the next
          // starts; 20 rolls run as 8, 8 and 4.
          foreach (var batch in rolls.Batch(8))
          {
            Parallel.ForEach(batch, (roll) =>
            {
              m_ExportStrategy.Archive(roll, dest);
              // Incrementing and reporting under one lock keeps each progress message matched to
              // its count across workers.
              lock (s_MultipleLock)
              {
                s_FinishedworkItemCount++;
                m_WaitScreenService.ReportProgress(waitScreenHandle, $"Exported {s_FinishedworkItemCount} from {rollCount} reels.");
              }
            });
          }

          }
          catch (Exception ex)
          {
            // An exception from any roll ends the remaining batches and is only logged here.
            log.Error(ex, "Could not export the roll(s).");
          }
          finally
          {
            // The wait screen is closed on success and on failure.
            m_WaitScreenService.CloseWaitScreen(waitScreenHandle);
          }
        });
      }
    }

    private static bool TryGetDestinationPath(out string destination)
    {
      destination = string.Empty;
      using (var folderDialog = new FolderBrowserDialog())
      {
        folderDialog.ShowNewFolderButton = true;
        if (folderDialog.ShowDialog() != DialogResult.OK)
        {
          // A dialog not confirmed with OK leaves the destination empty.
          return false;
        }
        destination = folderDialog.SelectedPath;
      }
      return true;
    }
  }
}

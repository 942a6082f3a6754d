/*
 * Keeps the current program from running alongside other known programs. It finds other processes
 * whose names contain any of four name parts, shows a confirm/cancel window listing them, and
 * waits. It then closes itself on cancel, or kills the listed processes on confirm.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TubeWpfControls.Utilities;

namespace Brilato.Core
{
  public static class nqSingleInstance
  {
    private const string m_KnownProcessNamePartTSA = "tubescan";
    private const string m_KnownProcessNamePartTSI = "tubeinstaller";
    private const string m_KnownProcessNamePartTSC = "tubecalibration";
    private const string m_KnownProcessNamePartTSU = "tubeupdate";
    private const int m_ProcessKillWaitTimeMs = 5000;

    /// <summary>
    /// Matches names case-insensitively by substring and excludes the current process by Id. The
    /// result is a deferred query, so each enumeration takes a fresh process snapshot.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Process> getRunningKnownProcesses()
    {
      Process currentProcess = Process.GetCurrentProcess();

      return Process.GetProcesses().Where(process => process.Id != currentProcess.Id &&
                     (process.ProcessName.ToLowerInvariant().Contains(m_KnownProcessNamePartTSA) ||
                      process.ProcessName.ToLowerInvariant().Contains(m_KnownProcessNamePartTSI) ||
                      process.ProcessName.ToLowerInvariant().Contains(m_KnownProcessNamePartTSC) ||
                      process.ProcessName.ToLowerInvariant().Contains(m_KnownProcessNamePartTSU)));
    }

    /// <summary>
    /// Expects at least one process. Names are joined by a comma followed by a line break, so two
    /// names give "a," and "b" on separate lines.
    /// </summary>
    private static StringBuilder ConvertProcessNamesToList(System.Collections.Generic.IEnumerable<System.Diagnostics.Process> runningProcess)
    {
      string[] processesArray = runningProcess.Select(p => p.ProcessName).ToArray();

      StringBuilder processNamesList = new StringBuilder(processesArray[0]);
      for (int index = 1; index < processesArray.Length; index++)
      {
        processNamesList.AppendLine(",");
        processNamesList.Append(processesArray[index]);
      }

      return processNamesList;
    }

    /// <summary>
    /// Returns true only when every process that was killed without an exception also exited within
    /// the wait. Exceptions skip that process and leave the result unchanged.
    /// </summary>
    private static bool KillProcesses(System.Collections.Generic.IEnumerable<Process> runningProcess)
    {
      bool badCleanUp = true;
      foreach (Process process in runningProcess)
      {
        try
        {
          process.Kill();
          bool ready = process.WaitForExit(m_ProcessKillWaitTimeMs);    // graceful wait, but no more than 5s
          badCleanUp &= ready;
        }
        catch (System.Runtime.CompilerServices.RuntimeWrappedException) { /* process already killed: Ignore for now*/}
        catch (Exception) { /* already terminated: Ignore for now*/}
      }

      return badCleanUp;
    }

    public static void EnsureSingleInstance()
    {
      Process currentProcess = Process.GetCurrentProcess();
      var runningOtherProcesses = getRunningKnownProcesses();
      if (runningOtherProcesses.Any())
      {
        var runningProcesses = ConvertProcessNamesToList(runningOtherProcesses);

        string processesMessage = string.Format("One of the following applications is running:\r\n\r\n{0}",
          runningProcesses);
        string message =
          string.Format(
            "{0}\r\n\r\nand must be terminated before continue.\r\n\r\n  - Confirm to terminate the listed applications before starting.\r\n  - Cancel to quit this new program instance.", processesMessage);

        bool ok = false;
        bool cancel = false;
        // The callbacks only set flags; the wait loop below reads them.
        var invoker=InteractionWindow.Show(message, () => ok = true, () => cancel = true);
        // Polls every 100 ms and pumps Windows Forms messages with DoEvents so the window's
        // buttons can fire. The loop also ends when every listed process exits on its own, in
        // which case neither flag is set and startup continues.
        while (!ok && !cancel && runningOtherProcesses.Any())
        {
          Thread.Sleep(100);
          runningOtherProcesses = getRunningKnownProcesses();
          Application.DoEvents();
        }
        invoker.Close();
        if (cancel)
        {
          // Cancel ends this new instance and leaves the other programs running.
          currentProcess.Kill();
        }
        else if (ok)
        {
          // Kills only the processes still found by the latest poll.
          KillProcesses(runningOtherProcesses);
        }
      }
    }
  }
}

/*
 * Shows a roll's defect images offline on a background viewing thread that feeds a controller
 * through the UI dispatcher. The constructor creates an image buffer at the current memory size, a
 * temporary ticket copy and empty defect data, then starts the thread. Opening a roll's defect
 * file resizes the buffer and creates or rebinds the roll map processing object. Closing or
 * unloading disposes the file, unregisters this client as a roll user and resets the view. The
 * thread takes ShowDefectImage tasks from a shared QLink queue. Dispose ends it by setting a
 * static flag and queuing a BreakTask.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using AuxiliaryFunctions;
using NLog;
using Brilato.Core;
using JalbeNix.QLink.UI;
using JalbeNix.QLink.Workflow;
using TubeContracts;
using TubeContracts.Archiving;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using TubeContracts.QLink;
using TubeRecorder.DefectFile;
using TubeSystem;
using TubeSystem.Objects;
using TubeSystem.Objects.Orders;
using TubeSystem.Objects.RollMap;
using TubeSystem.Workflow;
using TubeSystem.Workflow.TicketEditors;
using TubeWpfControls.Utilities;

namespace JalbeNix.QLink.Services
{
  public class RollProtocollOfflineClient : IDisposable
  {
    /// <summary>
    /// Static and shared by all instances: set by Dispose and cleared whenever a new viewing thread
    /// is created.
    /// </summary>
    static bool finishDataViewingThread = false;

    private static Logger log = LogManager.GetCurrentClassLogger();

    private IDefectImageViewController m_Controller;
    private Dispatcher m_Dispatcher;
    private bool m_Disposed;
    private bool m_LocalCopy;
    private bool m_Rotated;
    private bool m_Inverted;
    private RewinderDefectsData m_DefectsData;
    private Window m_Parent;
    private string m_Name;
    private Thread dataViewingThread = null;
    private nqDefectFile m_DefectFile = null;
    private RewinderImageBuffer m_ImageBuffers = null;
    private RollTicketTempCopy m_TicketCopy = null;
    private nQLinkDynamicRollMapProcessingClass m_RollMapProcessingClass = null;
    private IRollTicket m_CurrentRoll = RollTicket.Empty;
    private WorkflowEditorMode m_WorkflowMode = WorkflowEditorMode.ReadOnly;

    public RollProtocollOfflineClient(IDefectImageViewController controller, Dispatcher dispatcher, string name, Window parent)
    {
      m_Controller = controller;
      m_Dispatcher = dispatcher;
      // Starts at the current memory dimensions and is resized to the defect file's size once a
      // file is opened.
      m_ImageBuffers = new RewinderImageBuffer(tsMemory.Instance.CurrentWidth, tsMemory.Instance.CurrentHeight, "");
      m_TicketCopy = new RollTicketTempCopy(AuxiliaryFunctions.IO.Directories.PathTemp);
      m_DefectsData = new RewinderDefectsData(null);
      m_Parent = parent;
      m_Name = name;
      CreateDataViewingThread();
    }

    /// <summary>
    /// On failure the client removes its own registration and retries, waiting up to 500 ms per
    /// attempt. With tries 3 that makes three attempts: 3 becomes 2, 2 becomes 1, and then 1 &gt; 1
    /// fails. Tries of 0 or 1 give a single attempt. After the last failure an interactive call
    /// shows the locked warning with the current users.
    /// </summary>
    private bool TryRegisterRollUser(IRollTicket roll, int tries, bool interactive = true)
    {
      RollUserList rollUsers = new RollUserList(roll);
      if (!rollUsers.TryRegisterRollUser(m_Name, m_WorkflowMode, TimeSpan.FromMilliseconds(500.0)))
      {
        if (tries-- > 1)
        {
          UnregisterRoll(roll);
          return TryRegisterRollUser(roll, tries, interactive);
        }

        if (interactive)
        {
          new InteractionWindow(string.Format(Resources.Translations.ROLL_WARN_LOCKED + Environment.NewLine + rollUsers.GetUsersString(), roll), Enums.InteractionWindowStatus.None).ShowDialog();
        }

        return false;
      }


      return true;
    }

    private void UnregisterRoll(IRollTicket roll)
    {
      // A failed unregistration is only logged.
      if (!new RollUserList(roll).Unregister(m_Name, 3000)) log.Warn("Could't unregister {0} for roll {1}", m_Name, m_CurrentRoll.RollUniqueID);
    }

    internal void SetZoomWindowState(bool show)
    {
      m_Controller.SetZoomWindowState(show);
    }
    internal void ResetImageView()
    {
      m_Controller.ResetView();
    }
    internal void HideImageView()
    {
      m_Controller.HideImageView();
    }
    internal void ShowDefectViewWindow()
    {
      m_Controller.ShowImageView(true);
    }
    /// <summary>
    /// Copies entries from the source data through the lane filter; only a RewinderDefectsData
    /// target is inverted, against the source maximum and the number of loaded lanes.
    /// </summary>
    private void ApplyFilterForDestinationDefectsData(RollPreparation lanesFilter, DefectsData target)
    {
      target.AssignFrom(lanesFilter, m_DefectsData);

      if (lanesFilter.LoadInverted)
      {
        var rewinderDefects = target as RewinderDefectsData;

        if (rewinderDefects != null)
        {
          rewinderDefects.InvertEntries(m_DefectsData.Maximum, lanesFilter.LanesToLoad.Count(), false);
        }
      }
    }
    private void CreateDefectFile(IRollTicket roll)
    {
      if (m_DefectFile != null)
      {
        // The file for the same directory is reused; one from another directory is only closed by
        // this call.
        if (m_DefectFile.FilePath == roll.AbsoluteDirectory) return;

        CloseDefectFile();
        return;
      }

      m_DefectFile = new nqDefectFile(roll.AbsoluteDirectory, "rollmap.tdf");
      // The buffers take the file's column and row counts before the processing object is built
      // over them.
      m_ImageBuffers.UpdateSize((int)m_DefectFile.MaxColumns, (int)m_DefectFile.MaxRows);
      CreateRollMapProcessingClass(roll.RepeatConfig, m_DefectsData);
    }

    internal void UnloadRoll(IRollTicket roll)
    {
      if (roll == null || roll.IsEmpty) return;

      // The temporary ticket copy is finished only for a finished roll held as a local copy.
      if ((roll.State == RollState.Finished) && m_LocalCopy)
      {
        m_TicketCopy.Finish();
      }
      CloseDefectFile();
      m_CurrentRoll = RollTicket.Empty;
    }
    public void ShowReferenceImage()
    {
      // The XOR flips the image when exactly one of rotated or inverted is set.
      m_RollMapProcessingClass.ShowReferenceImage(m_Rotated ^ m_Inverted, 0);
    }

    public void ShowWasteOverlay()
    {
      // Differs from ShowReferenceImage only in passing a mask with all 32 bits set instead of 0.
      m_RollMapProcessingClass.ShowReferenceImage(m_Rotated ^ m_Inverted, 0xFFFFFFFF);
    }

    public void ShowDefectImage(ISelectedDefect defect, uint wasteMask)
    {
      m_RollMapProcessingClass.SelectStorageIndicies(defect, wasteMask);
    }

    public void CloseDefectFile()
    {
      // Only a file not in read-only mode is disposed and dropped; the roll user is unregistered
      // and the view reset in every case.
      if (m_DefectFile != null && m_DefectFile.Mode != nqDefectFile.nqDefectFileMode.ReadOnly)
      {
        m_DefectFile.Dispose();
        m_DefectFile = null;
      }
      this.UnregisterRoll(m_CurrentRoll);
      m_Controller.ResetView();
    }

    private void CreateDataViewingThread()
    {
      // A new thread is started only when none exists or the last one stopped or aborted, and the
      // shared stop flag is cleared first.
      if (dataViewingThread == null || dataViewingThread.ThreadState == ThreadState.Stopped || dataViewingThread.ThreadState == ThreadState.Aborted)
      {
        finishDataViewingThread = false;
        dataViewingThread = new Thread(() =>
        {
          DataViewingThread();
        })
        {
          Name = "QLink Data Viewing Thread",
          Priority = ThreadPriority.Normal,
          IsBackground = true
        };
        dataViewingThread.Start();
        log.Info("New data viewing thread with sequency ID {0} is created.", dataViewingThread.ManagedThreadId);
      }
    }

    private void CreateRollMapProcessingClass(IRepeatConfig config, IDefectsInfo defectInfo)
    {
      // A processing object whose thread has ended, or has no thread state, is replaced; a live
      // one is rebound to the new file, defect data and repeat config.
      if (m_RollMapProcessingClass == null || m_RollMapProcessingClass.ThreadState == null || m_RollMapProcessingClass.ThreadState == System.Threading.ThreadState.Stopped || m_RollMapProcessingClass.ThreadState == System.Threading.ThreadState.Aborted)
      {
        m_RollMapProcessingClass = new nQLinkDynamicRollMapProcessingClass(m_ImageBuffers, config, m_DefectFile, defectInfo);
      }
      else
      {
        m_RollMapProcessingClass.SetDefectFile(m_DefectFile, defectInfo, config);
      }
    }

    [STAThread]
    internal void DataViewingThread()
    {
      try
      {
        // Leftover tasks in the shared queue are dropped first, so requests queued before this
        // thread started are never shown.
        while (SequentialTasks.ConcurrentTasksQLink.Count > 0) { SequentialTask tsk; SequentialTasks.ConcurrentTasksQLink.TryTake(out tsk); }

        while (!finishDataViewingThread)
        {
          try
          {
            // The enumeration blocks until a task arrives, and the stop flag is only checked after
            // each task, which is why Dispose queues a BreakTask.
            foreach (SequentialTask task in SequentialTasks.ConcurrentTasksQLink.GetConsumingEnumerable())
            {
              if (finishDataViewingThread) break;

              // Only ShowDefectImageTask items of type ShowDefectImage are acted on; any other
              // task is consumed and ignored.
              if (task is ShowDefectImageTask defTask)
              {
                if (task.TaskType == SequentialTaskType.ShowDefectImage)
                {
                  var wasteInfo = new WasteInfo
                  {
                    RepeatConfig = defTask.RepeatConfig,
                    WasteMask = defTask.WasteMask,
                    DisabledLanesMask = defTask.DisabledLanesMask,
                    DefectAreas = defTask.DefectRects,
                    RepeatIndex = defTask.Repeat + 1
                  };

                  Rect? rect = null;

                  // A missing minimum defect rectangle passes null; otherwise the drawing
                  // rectangle is copied into a WPF Rect.
                  if(defTask.MinDefectRectangle != null)
                  {
                    Rectangle r = defTask.MinDefectRectangle.Value;
                    rect = new Rect(r.X, r.Y, r.Width, r.Height);
                  }
                  // Read inside the UI call, which runs later through the dispatcher.
                  m_Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action( () => m_Controller.ShowDefectImage(m_ImageBuffers, wasteInfo, m_Rotated ^ m_Inverted, rect, m_Parent.IsVisible) ));
                }
              }
            }
          }
          catch (System.Runtime.InteropServices.COMException cx)
          {
            // Only this HRESULT is tolerated and logged, after which the outer loop resumes
            // consuming; any other COM error is rethrown to the outer handler.
            if (cx.ErrorCode != unchecked((int)0x88982F0D)) throw;
            log.Warn(cx, "Catched COMException '0x88982F0D' because of an outstanding lock in WritableBitmap.");
          }
        }
      }
      catch (Exception ex)
      {
        // Reaching here ends the viewing thread; the exception is logged and passed to the shared
        // handler with the current dispatcher thread's name.
        log.Error(ex, "DataViewing thread died.");
        nqExceptionHandler.HandleException(Dispatcher.CurrentDispatcher.Thread.Name, ex);
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // Repeated calls do nothing after the first.
      if (m_Disposed) return;
      if (disposing == true)
      {
        if (m_RollMapProcessingClass != null) m_RollMapProcessingClass.Dispose();
        finishDataViewingThread = true;
        // The queued BreakTask wakes the blocked consumer so it can see the stop flag and leave
        // its loop.
        SequentialTasks.ConcurrentTasksQLink.Add(new BreakTask());
      }
      m_Disposed = true;
    }
  }
}

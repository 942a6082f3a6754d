/*
 * Shows a machine status line, an activity indicator and popup messages, with every UI change
 * marshalled to the dispatcher of the thread that constructs the service. SetText shows a
 * temporary message and starts a one-shot timer. When the timer fires, Reset rebuilds the status
 * from camera acquisition, machine stop and sync correction state, and writes it only if it
 * changed. PopupMessage creates interaction windows, optionally on their own dispatcher thread,
 * and files each one under a new handle in a dictionary. ChangeMessage, CloseMessage and the
 * disabled-checkbox callback look windows up by that handle, and a window's Closed event removes
 * its entry.
 */
using NLog;
using JalbeNix.ServiceRegistry;
using JalbeNix.WaitScreen;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeSystem;
using TubeWpfControls;
using TubeWpfControls.Utilities;
using Application = System.Windows.Application;
using Label = System.Windows.Forms.Label;

namespace TubeScan
{ 
    internal class StatusMessageService : IStatusMessageService
    {
        public ServiceType ServiceType => ServiceType.Message;
        /// <summary>
        /// Acts as a one-shot timer because OnTimer stops it on the first tick, so a SetText
        /// message stays up for its duration and then the computed status returns.
        /// </summary>
        private readonly DispatcherTimer m_timer = new DispatcherTimer();
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Last handle issued, incremented only inside the dispatcher call so concurrent
        /// PopupMessage calls get distinct values.
        /// </summary>
        private MessageHandle m_Handle;
        static private Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Maps each open popup's handle to its window and its optional disabled callback;
        /// PopupMessage and Wnd_Closed change it only on m_dispatcher's thread.
        /// </summary>
        private Dictionary<MessageHandle, (IMessageWindow, MessageDisabled)> m_Windows = new Dictionary<MessageHandle, (IMessageWindow, MessageDisabled)>();

        public StatusMessageService()
        {
            this.Register();
            m_timer.Tick += OnTimer;
        }

        private void OnTimer(object sender, EventArgs e)
        {
            m_timer.Stop();
            // Passing true skips the IsEnabled test in Reset, which the Stop above would already
            // have cleared.
            Reset(true);
        }

        public void SetText(string s, int durationSeconds)
        {
            m_timer.Stop();
            // Each call restarts the countdown, so a newer message cuts an older one short:
            // SetText("a", 10) then SetText("b", 2) reverts to the status two seconds after "b".
            m_timer.Interval = TimeSpan.FromSeconds(durationSeconds);
            m_timer.Start();
            m_dispatcher.Invoke(new Action(() => { Text = s; }));
        }

        public void Reset(bool force)
        {
            // Without force, a running timer means a temporary message is on screen, so the status
            // is left alone until it expires.
            if (force || !m_timer.IsEnabled)
            {
                m_dispatcher.Invoke(new Action(() =>
                {
                    string status;
                    // The checks run in priority order: a paused camera outranks a stopped
                    // machine, and only a running machine shows its sync state.
                    if (!Brilato.Core.tsProductionData.Instance.CameraAcquisitionEnabled)
                    {
                        status = TubeResources.UserMessages.CAMERA_PAUSED;
                    }
                    else if (Brilato.Core.tsProductionData.Instance.MachineStopped)
                    {
                        status = TubeResources.UserMessages.SYSTEM_STOPPED ;
                    }
                    else
                    {
                        status = TubeScanMain.Instance.m_RepeatRegistration.SyncCorrectionEnabled
                            ? TubeResources.UserMessages.SYSTEM_RUNNING_SYNC_OK
                            : TubeResources.UserMessages.SYSTEM_RUNNING_NO_SYNC;
                    }
                    // Writing and logging only on a change keeps repeated Reset calls from
                    // flooding the log.
                    if (Text != status)
                    {
                        log.Info("Machine status changed to: " + status);
                        Text = status;
                    }
                }));
            }
        }

        public string Text
        {
            get
            {
                // Yields an empty string when the main instance or label is missing; the setter
                // then skips the write silently.
                return TubeScanMain.Instance?.StatusLabel?.Text ?? string.Empty;
            }
            private set
            {
                if (TubeScanMain.Instance?.StatusLabel != null)
                {
                    TubeScanMain.Instance.StatusLabel.Text = value;
                }
            }
        }

        public MessageHandle PopupMessage(string text, Action onConfirm, Action onCancel, Func<bool> CanOk = null, MessageButtons buttons = MessageButtons.Unspecified,
            InteractionWindowStatus status = InteractionWindowStatus.Info, MessageDisabled messageDisabled = null, bool ownDispatcher = false)
        {
            MessageHandle result = default;
            m_dispatcher.Invoke(() =>
            {
                // The new handle is taken inside the synchronous Invoke, so result is set by the
                // time the method returns.
                m_Handle = ++m_Handle;
                result = m_Handle;
                if (ownDispatcher)
                {
                    // The factory gets the local result rather than m_Handle because it may run on
                    // the other thread after m_Handle has moved on.
                    DispatcherThread thread =
                        new DispatcherThread(() => { return CreateMessageBox(text, onConfirm, onCancel, buttons, status, CanOk, messageDisabled, result);}, "PopUp");
                    m_Windows.Add(m_Handle, ((thread.Window as InteractionWindow),messageDisabled));
                }
                else
                {
                    var wnd = CreateMessageBox(text, onConfirm, onCancel, buttons, status, CanOk, messageDisabled, m_Handle);
                    m_Windows.Add(m_Handle, (wnd, messageDisabled));
                }
            });
            return result;
        }

        private InteractionWindow CreateMessageBox(string text, Action onConfirm, Action onCancel, MessageButtons buttons,
            InteractionWindowStatus status, Func<bool> CanOk, MessageDisabled messageDisabled, MessageHandle handle)
        {
            Action okAction = onConfirm;
            Action cancelAction = onCancel;
            if (messageDisabled != null)
            {
                // With a disabled callback, both buttons first report the checkbox state through
                // HandleDisabled, then run the caller's action.
                okAction = () => { HandleDisabled(handle); onConfirm?.Invoke();};
                cancelAction = () => { HandleDisabled(handle); onCancel?.Invoke();};
            }
            // Unspecified always shows OK and shows Cancel only when onCancel is given; otherwise
            // the flags decide, so buttons = Ok hides Cancel even if onCancel is set.
            var (showOk, showCancel) = buttons == MessageButtons.Unspecified
                ? (true, onCancel != null)
                : ((buttons & MessageButtons.Ok) != default, (buttons & MessageButtons.Cancel) != default);
            var wnd = InteractionWindow.Show(text, okAction, cancelAction, showOk, showCancel, status);
            wnd.OKEnabled = CanOk;
            wnd.Closed += Wnd_Closed;
            // The handle rides on Tag so Wnd_Closed can find and remove this window's entry.
            wnd.Tag = handle;
            if (messageDisabled != null)
            {
                wnd.ShowDisableCheckbox = true;
                wnd.UpdateLayout();
            }
            return wnd;
        }

        public bool ChangeMessage(MessageHandle message, string text)
        {
            // Returns true only for a known handle whose window is a CleanWindow; the text update
            // is queued on that window's dispatcher, so it may not be visible yet when this
            // returns.
            if (m_Windows.TryGetValue(message, out (IMessageWindow, MessageDisabled) wnd))
            {
                if (wnd.Item1 is CleanWindow clw)
                {
                    clw.Dispatcher.InvokeAsync(() => wnd.Item1.Message = text);
                    return true;
                }
            }
            return false;
        }

        private void Wnd_Closed(object sender, EventArgs e)
        {
            if (sender is InteractionWindow w)
            {
                // The entry may already be gone, so the lookup guards the removal. The dictionary
                // is only changed on the service's thread.
                var handle = (MessageHandle)w.Tag;
                DoThreadSafe(() =>
                {
                    if (m_Windows.TryGetValue(handle, out _))
                    {
                        m_Windows.Remove(handle);
                    }
                });
                // Unsubscribes on the window's own dispatcher thread.
                w.Dispatcher.Invoke(()=>w.Closed -= Wnd_Closed);
            }
        }

        private void HandleDisabled(MessageHandle handle)
        {
            // Passes the window's checkbox state to the stored callback; does nothing if the entry
            // was already removed.
            if (m_Windows.TryGetValue(handle, out (IMessageWindow, MessageDisabled) wnd))
            {
                if (wnd.Item1 is InteractionWindow iw)
                {
                    wnd.Item2?.Invoke(iw.MessageDisabled);
                }
            }
        }

        public void CloseMessage(MessageHandle handle)
        {
            // Unknown handles and windows that are not CleanWindow are ignored; the close is
            // queued, and the entry is removed later by Wnd_Closed.
            if (m_Windows.TryGetValue(handle, out (IMessageWindow, MessageDisabled) tuple))
            {
                if (tuple.Item1 is CleanWindow clw)
                {
                    clw.Dispatcher.InvokeAsync(() => tuple.Item1.Close());
                }
            }
        }

        public void PostToUI(Action<object> action, object state)
        {
            // The pool thread absorbs the blocking Invoke, so the caller returns at once, even
            // from the UI thread.
            Task.Run(() =>
            {
                m_dispatcher.Invoke(() =>
                {
                    action.Invoke(state);
                });
            });
        }

        public void SetActivityStatus(ActivityStatus activity)
        {
            DoThreadSafe(() =>
            {
                // None and any unrecognized value hide the indicator.
                switch (activity)
                {
                    case ActivityStatus.None:
                    default:
                        if (TubeScanMain.Instance?.ActivityStatusLabel != null)
                        {
                            TubeScanMain.Instance.ActivityStatusLabel.Visible = false;
                        }
                        break;
                    case ActivityStatus.Saving:
                        SetActivityStatusSaving();
                        break;
                    case ActivityStatus.Recording:
                        SetActivityStatusRecording();
                        break;
                }
            });
        }
        public void ResetActivityStatus()
        {
            SetActivityStatus(ActivityStatus.None);
        }

        private void SetActivityStatusRecording()
        {
            if (TubeScanMain.Instance?.ActivityStatusLabel != null)
            {
                var l = TubeScanMain.Instance.ActivityStatusLabel;
                // Size, font and position are fixed pixel values placing the indicator on the main
                // form.
                l.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
                l.BackColor = Color.Red;
                l.BorderStyle = BorderStyle.FixedSingle;
                l.Text = "R";
                l.Location = new Point(564, 243);
                l.Size = new Size(19, 18);
                l.TextAlign = ContentAlignment.TopLeft;
                l.Visible = true;
            }
        }

        private void SetActivityStatusSaving()
        {
            if (TubeScanMain.Instance?.ActivityStatusLabel != null)
            {
                // Saving also puts the saving message on the status line for two seconds, after
                // which the timer restores the machine status.
                SetText(TubeResources.UserMessages.SAVING, 2);
                var l = TubeScanMain.Instance.ActivityStatusLabel;
                l.Font = new Font("Wingdings", 15.75f, FontStyle.Bold, GraphicsUnit.Point);
                l.BackColor = Color.Transparent;
                l.BorderStyle = BorderStyle.None;
                l.Text = "<";
                l.Location = new Point(559, 242);
                l.Size = new Size(32, 26);
                l.TextAlign = ContentAlignment.MiddleLeft;
                l.Visible = true;    
            }
        }

        private void DoThreadSafe(Action action)
        {
            // Running directly when already on the dispatcher thread avoids a nested Invoke;
            // otherwise the caller blocks until the action completes.
            if (m_dispatcher.CheckAccess())
            {
                action.Invoke();
            }
            else
            {
                m_dispatcher.Invoke(() => action.Invoke());
            }
        }
    }
}

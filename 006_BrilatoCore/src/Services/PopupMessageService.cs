/*
 * Shows popup message windows and tracks each one by an increasing handle so callers can later
 * change its text or close it. PopupMessage reserves a handle under the lock and creates the
 * window either on the dispatcher captured at construction or on a new dispatcher thread. It then
 * records the window together with an optional MessageDisabled callback, and the window's Closed
 * handler removes the record again. When that callback is given, the confirm and cancel actions
 * are wrapped so the window's disable-checkbox state is reported first. The text and activity
 * members are empty virtual hooks.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.WaitScreen;
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeWpfControls;
using TubeWpfControls.Utilities;

namespace Brilato.Core.Services
{
    public class PopupMessageService : IStatusMessageService
    {
        /// <summary>
        /// Open windows keyed by handle, each with the optional callback that receives the checkbox
        /// state; all access goes through m_Lock.
        /// </summary>
        private readonly Dictionary<MessageHandle, (IMessageWindow window, MessageDisabled messageDisabled)> m_Windows = new Dictionary<MessageHandle, (IMessageWindow window, MessageDisabled messageDisabled)>();

        private MessageHandle m_Handle;

        private readonly object m_Lock;

        /// <summary>
        /// Captured from the constructing thread; PopupMessage without ownDispatcher creates
        /// windows synchronously on it.
        /// </summary>
        protected Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

        public PopupMessageService()
        {
            // The dictionary's own SyncRoot serves as the lock for the handle counter and the map.
            m_Lock = ((System.Collections.ICollection)m_Windows).SyncRoot;

            this.Register();
        }

        public ServiceType ServiceType => ServiceType.StatusMessage;

        public virtual string Text
        {
            // Always empty here, and the setter discards its value.
            get => string.Empty;
            protected set { }
        }


        public MessageHandle PopupMessage(string text, Action onConfirm, Action onCancel, Func<bool> CanOk = null, MessageButtons buttons = MessageButtons.All, InteractionWindowStatus status = InteractionWindowStatus.Default, MessageDisabled messageDisabled = null, bool ownDispatcher = false)
        {
            var ok = true;
            var cancel = false;
            MessageHandle result = MessageHandle.None;
            InteractionWindow wnd = null;

            // With All, OK is always shown and Cancel only if onCancel is given; otherwise the
            // flags decide, e.g. buttons OK alone gives ok true and cancel false.
            if (buttons == MessageButtons.All)
            {
                if (onCancel != null)
                {
                    cancel = true;
                }
            }
            else
            {
                ok = buttons.HasFlag(MessageButtons.OK);
                cancel = buttons.HasFlag(MessageButtons.Cancel);
            }
            lock (m_Lock)
            {
                // Incremented under the lock so that concurrent calls get distinct handles.
                m_Handle = (MessageHandle)((int)m_Handle + 1);
                result = m_Handle;
            }

            if (ownDispatcher)
            {
                // The window is created on a separate dispatcher thread named "PopUp" and is read
                // back from t.Window.
                DispatcherThread t = new DispatcherThread(() => CreateWindow(), "PopUp");
                wnd = t.Window as InteractionWindow;
            }
            else
            {
                m_dispatcher.Invoke(() => wnd = CreateWindow());
            }

            lock (m_Lock)
            {
                // Recorded only after the window is shown; HandleDisabled, ChangeMessage and
                // CloseMessage find the window only once this entry exists.
                m_Windows.Add(result, (window: wnd as IMessageWindow, messageDisabled: messageDisabled));
            }
            return result;

            // Runs on the thread that will own the window and fills the outer wnd as well as
            // returning it.
            InteractionWindow CreateWindow()
            {
                var onc = onConfirm;
                var onca = onCancel;
                // The wrappers report the checkbox state through HandleDisabled before calling the
                // caller's action.
                if (messageDisabled != null)
                {
                    onc = HandleConfirm;
                    onca = HandleCancel;
                }

                wnd = InteractionWindow.Show(text, onc, onca, ok, cancel, status);
                // Assigns the caller's predicate, which may be null.
                wnd.OKEnabled = CanOk;
                wnd.Closed += Wnd_Closed;
                // The handle kept in Tag is how Wnd_Closed finds the map entry.
                wnd.Tag = result;

                if (messageDisabled != null)
                {
                    wnd.ShowDisableCheckbox = true;
                    wnd.UpdateLayout();
                }
                return wnd;

                void HandleConfirm()
                {
                    HandleDisabled(result);
                    onConfirm?.Invoke();
                }
                void HandleCancel()
                {
                    HandleDisabled(result);
                    onCancel?.Invoke();
                }
            }
        }

        public bool ChangeMessage(MessageHandle message, string text)
        {
            lock (m_Lock)
            {
                if (m_Windows.TryGetValue(message, out var wnd))
                {
                    // Only CleanWindow instances are updated; the change is posted asynchronously,
                    // so true means it was queued on the window's dispatcher, not yet applied.
                    if (wnd.window is CleanWindow w)
                    {
                        w.Dispatcher.InvokeAsync(() => wnd.window.Message = text);
                        return true;
                    }
                }
            }
            return false;
        }


        private void Wnd_Closed(object sender, EventArgs e)
        {
            if (sender is InteractionWindow w)
            {
                lock (m_Lock)
                {
                    // Drops the entry so the handle no longer resolves after the window closes.
                    if (m_Windows.TryGetValue((MessageHandle)w.Tag, out var wnd))
                    {
                        m_Windows.Remove((MessageHandle)w.Tag);
                    }
                }

                // The handler is detached on the window's own dispatcher thread.
                w.Dispatcher.Invoke(() => w.Closed -= Wnd_Closed);
            }
        }

        private void HandleDisabled(MessageHandle handle)
        {
            lock (m_Lock)
            {
                if (m_Windows.TryGetValue(handle, out var wnd))
                {
                    if (wnd.window is InteractionWindow w)
                    {
                        // Passes the window's MessageDisabled value to the callback registered for
                        // this handle, if there is one.
                        wnd.messageDisabled?.Invoke(w.MessageDisabled);
                    }
                }
            }
        }

        public void CloseMessage(MessageHandle handle)
        {
            lock (m_Lock)
            {
                if (m_Windows.TryGetValue(handle, out var wnd))
                {
                    if (wnd.window is CleanWindow w)
                    {
                        // Posted asynchronously; the map entry is removed later by Wnd_Closed when
                        // the window actually closes.
                        w.Dispatcher.InvokeAsync(() => wnd.window.Close());
                    }
                }
            }
        }

        public virtual void SetText(string s, int durationSeconds)
        {
        }

        public virtual void Reset(bool force = false)
        {
        }

        public virtual void SetActivityStatus(ActivityStatus activity)
        {
        }

        public virtual void ResetActivityStatus()
        {
        }
    }
}

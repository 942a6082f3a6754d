/*
 * Acts as a shared hub for system-wide notifications: callers subscribe to its events and others
 * fire them through the matching Raise methods. It is reached through the static Instance,
 * although its constructor is also public. Five events use explicit accessors that take a
 * per-event lock and skip a handler already in the invocation list, so subscribing twice still
 * leads to one call. The other events are plain field-like events or start with an empty handler.
 * Raise methods pass their arguments on unchanged, and those for nullable events do nothing when
 * no handler is subscribed.
 */
using System;
using System.Linq;
using TubeContracts.Configuration;

namespace Brilato.Core
{
    public class SystemProvider
    {
        public static readonly SystemProvider Instance = new SystemProvider();

        public SystemProvider()
        {
        }

        /// <summary>
        /// Created once with the provider and never replaced.
        /// </summary>
        public nqTraversingCameraSystemProvider TraversingCamera { get; } = new nqTraversingCameraSystemProvider();

        /// <summary>
        /// Each event with explicit accessors has its own lock, so subscriptions to different
        /// events never wait on each other.
        /// </summary>
        private readonly object grabNewReferenceImageEvent_EventLock = new object();
        private SenderHandler grabNewReferenceImageEvent;

        public event SenderHandler GrabNewReferenceImageEvent
        {
            add
            {
                lock (grabNewReferenceImageEvent_EventLock)
                {
                    // Delegate equality compares target and method, so a new delegate for the same
                    // method on the same object counts as a duplicate and is not added.
                    if (grabNewReferenceImageEvent == null || !grabNewReferenceImageEvent.GetInvocationList().Contains(value))
                        grabNewReferenceImageEvent += value;
                }
            }

            remove
            {
                lock (grabNewReferenceImageEvent_EventLock)
                {
                    // Removing a handler that is not subscribed leaves the list unchanged.
                    grabNewReferenceImageEvent -= value;
                }
            }
        }

        private readonly object grabNewReferenceImageSequenceEvent_EventLock = new object();
        private SenderHandler grabNewReferenceImageSequenceEvent;

        public event SenderHandler GrabNewReferenceImageSequenceEvent
        {
            add
            {
                lock (grabNewReferenceImageSequenceEvent_EventLock)
                {
                    if (grabNewReferenceImageSequenceEvent == null || !grabNewReferenceImageSequenceEvent.GetInvocationList().Contains(value))
                        grabNewReferenceImageSequenceEvent += value;
                }
            }

            remove
            {
                lock (grabNewReferenceImageSequenceEvent_EventLock)
                {
                    grabNewReferenceImageSequenceEvent -= value;
                }
            }
        }

        private readonly object discardReferenceImageSequenceEvent_EventLock = new object();
        private SenderHandler discardReferenceImageSequenceEvent;

        public event SenderHandler DiscardReferenceImageSequenceEvent
        {
            add
            {
                lock (discardReferenceImageSequenceEvent_EventLock)
                {
                    if (discardReferenceImageSequenceEvent == null || !discardReferenceImageSequenceEvent.GetInvocationList().Contains(value))
                        discardReferenceImageSequenceEvent += value;
                }
            }

            remove
            {
                lock (discardReferenceImageSequenceEvent_EventLock)
                {
                    discardReferenceImageSequenceEvent -= value;
                }
            }
        }

        public event SenderHandler InspectionMethodChangedEvent;

        /// <summary>
        /// Starts with an empty handler, so it is never null and its raiser invokes it directly
        /// (taken over from nqSystemProvider).
        /// </summary>
        public event BoolSenderHandler ReadyForInspectionEvent = (bool a) => { };

        /// <summary>
        /// The empty default handler means the event is never null.
        /// </summary>
        public event Action<string, string> SaveJobEvent = (a, b) =>
        {
        };

        private readonly object updateInfosEvent_EventLock = new object();
        private SenderHandler updateInfosEvent;

        public event SenderHandler UpdateInfosEvent
        {
            add
            {
                lock (updateInfosEvent_EventLock)
                {
                    if (updateInfosEvent == null || !updateInfosEvent.GetInvocationList().Contains(value))
                        updateInfosEvent += value;
                }
            }

            remove
            {
                lock (updateInfosEvent_EventLock)
                {
                    updateInfosEvent -= value;
                }
            }
        }

        public event RequestProductionStateChangeEventHandler RequestProductionStateChangeEvent;
        public event SenderHandler MeasurementZoneSettingsChangedEvent;
        public event SenderHandler DistanceMonitoringConfigurationChangedEvent;
        public event SenderHandler DialogShownEvent;
        public event NamedSenderHandler DialogClosedEvent;

        private readonly object tCLiveWindowPositionChangedEvent_EventLock = new object();
        private SenderHandler tCLiveWindowPositionChangedEvent;

        public event SenderHandler TCLiveWindowPositionChangedEvent
        {
            add
            {
                lock (tCLiveWindowPositionChangedEvent_EventLock)
                {
                    if (tCLiveWindowPositionChangedEvent == null || !tCLiveWindowPositionChangedEvent.GetInvocationList().Contains(value))
                        tCLiveWindowPositionChangedEvent += value;
                }
            }

            remove
            {
                lock (tCLiveWindowPositionChangedEvent_EventLock)
                {
                    tCLiveWindowPositionChangedEvent -= value;
                }
            }
        }
        
        public event ToggleDebugButtonsHandler ToggleDebugButtons;
        public event ToggleTCDebugPageHandler ToggleTCDebugPage;
        public event ToggleWorkflowDebugPageHandler ToggleWorkflowDebugPage;
        public event ToggleDMDebugPageHandler ToggleDMDebugPage;
        public event ToggleFilmRecorderPageHandler ToggleFilmRecorderPage;

        /// <summary>
        /// No null check is needed because the event starts with an empty handler.
        /// </summary>
        public void RaiseReadyForInspectionEvent(bool isReady) { ReadyForInspectionEvent(isReady); }

        public void RaiseGrabNewReferenceImageEvent()
        {
            // Reads the field once without taking the lock; since delegates are immutable, the
            // call goes to the handlers subscribed at that moment.
            grabNewReferenceImageEvent?.Invoke();
        }

        public void RaiseGrabNewReferenceImageSequenceEvent()
        {
            grabNewReferenceImageSequenceEvent?.Invoke();
        }

        public void RaiseDiscardReferenceImageSequenceEvent()
        {
            discardReferenceImageSequenceEvent?.Invoke();
        }

        public void RaiseInspectionMethodChangedEvent()
        {
            InspectionMethodChangedEvent?.Invoke();
        }

        public void RaiseUpdateInfosEvent()
        {
            updateInfosEvent?.Invoke();
        }

        public void RaiseToggleDebugButtonsEvent(bool showButtons)
        {
            // The handler is called only when at least one is subscribed, and every handler gets
            // the flag unchanged.
            if (ToggleDebugButtons != null)
                ToggleDebugButtons(showButtons);
        }

        public void RaiseToggleTCDebugPageEvent(bool showTCDebugPage)
        {
            if (ToggleTCDebugPage != null)
                ToggleTCDebugPage(showTCDebugPage);
        }

        public void RaiseToggleWorkflowDebugPageEvent(bool showWorkflowDebugPage)
        {
            if (ToggleWorkflowDebugPage != null)
                ToggleWorkflowDebugPage(showWorkflowDebugPage);
        }

        public void RaiseToggleDMDebugPageEvent(bool shoDMDebugPage)
        {
            if (ToggleDMDebugPage != null)
                ToggleDMDebugPage(shoDMDebugPage);
        }

        public void RaiseToggleFilmRecorderPageEvent(bool showFilmRecorderPage)
        {
            if (ToggleFilmRecorderPage != null)
                ToggleFilmRecorderPage(showFilmRecorderPage);
        }

        public void RaiseMeasurementZoneSettingsChangedEvent()
        {
            MeasurementZoneSettingsChangedEvent?.Invoke();
        }

        public void RaiseDistanceMonitoringConfigurationChangedEvent()
        {
            DistanceMonitoringConfigurationChangedEvent?.Invoke();
        }

        public void RaiseBeforeDialogShownEvent()
        {
            DialogShownEvent?.Invoke();
        }

        public void RaiseAfterDialogClosedEventEvent(string name)
        {
            // The name is passed to the handlers as given, including null.
            DialogClosedEvent?.Invoke(name);
        }

        public void RaiseTCLiveWindowPositionChangedEvent()
        {
            tCLiveWindowPositionChangedEvent?.Invoke();
        }

        public void RaiseRequestProductionStateChangeEvent(bool confirmationRequired)
        {
            // The handlers get the flag that says whether the change needs confirmation; nothing
            // happens when none are subscribed.
            RequestProductionStateChangeEvent?.Invoke(confirmationRequired);
        }
    }
}

/*
 * Acts as a central event hub: code that detects a condition calls a Raise method, and the
 * handlers attached to the matching event run synchronously on the caller's thread before the call
 * returns. The outer class carries job, inspection, reference-image, dialog, strobe-window and
 * debug-page notifications. The nested provider, reached through the TraversingCamera field,
 * carries camera, LED, stepper-motor and trigger-offset notifications. Many events have explicit
 * add and remove accessors that take a per-event lock and skip a handler that is already attached,
 * so repeated subscription does not make it run twice; the remaining plain events allow
 * duplicates. RaiseSystemEvents turns one combined flag value into several of these raises in a
 * fixed order.
 */
using System;
using System.Drawing;
using System.Linq;
using Native;
using Brilato.Shared;
using TubeHardware;
using TubeInterop;
using Layout;

namespace Brilato.Core
{
    /// <summary>
    /// Holds no state besides event delegates and their locks, so a raise reaches only handlers
    /// attached to this same instance, or to the TraversingCamera object this instance created.
    /// </summary>
    public class nqSystemProvider
    {
        #region TraversingCamera
        /// <summary>
        /// Groups the camera-side events; each outer instance creates one of these through
        /// TraversingCamera, so raisers and subscribers must reach it through the same outer object
        /// to meet.
        /// </summary>
        public class nqTraversingCameraSystemProvider
        {
            #region SystemProvider_Events

            #region Inspection
            /// <summary>
            /// Guards the check-then-combine in the add accessor below; each deduplicated event has
            /// its own lock object, so adding to one event never waits on another event's lock.
            /// </summary>
            private readonly object cylinderSettingsChangedEvent_EventLock = new object();
            /// <summary>
            /// Backing delegate that RaiseCylinderSettingsChangedEvent invokes directly; it is null
            /// while no handler is attached.
            /// </summary>
            private SenderHandler cylinderSettingsChangedEvent;
            public event SenderHandler CylinderSettingsChangedEvent
            {
                add
                {
                    lock (cylinderSettingsChangedEvent_EventLock)
                    {
                        // Delegate equality compares target object and method, so attaching the
                        // same method of the same instance a second time is ignored. Example:
                        // adding OnChanged twice leaves one entry, and a single -= then detaches
                        // it completely.
                        if (cylinderSettingsChangedEvent == null || !cylinderSettingsChangedEvent.GetInvocationList().Contains(value))
                        {
                            // Combining builds a new delegate and stores it in the field; holding
                            // the lock stops a concurrent add from storing its own result between
                            // this check and this store, which would drop one of the two handlers.
                            cylinderSettingsChangedEvent += value;
                        }
                    }
                }
                remove
                {
                    lock (cylinderSettingsChangedEvent_EventLock)
                    {
                        // Removing a handler that is not attached leaves the delegate unchanged;
                        // removing the last one sets the field back to null, which the
                        // null-conditional call in the raise method tolerates.
                        cylinderSettingsChangedEvent -= value;
                    }
                }
            }
            #endregion

            #region Camera_and_LED
            /// <summary>
            /// Plain events from here on accept the same handler several times, and it then runs
            /// once per attachment when raised.
            /// </summary>
            public event SenderHandler DistanceBetweenImagesChanged;
            public event SenderHandler ImageStabilizationRegistrationQualityChanged;
            public event SenderHandler ImageStabilizationRegistrationYChanged;

            public event SenderHandler SyncLedsCalibrationCompleteEvent;
            public event SenderHandler CameraPositionCalibrationActivated;
            public event SyncLedsChangedHandler SyncLedsStateChanged;
            public event NewLedCodeHandler NewLedCode;
            public event SenderHandler SyncLedsRefreshThresholdsOnlyChanged;

            public event SenderHandler TakeReferenceImageChanged;
            public event SenderHandler NumberOfReferenceImagesTakenSinceLastProgramResetChanged;
            public event SenderHandler ImageStabilizationEnabledChanged;
            public event SenderHandler ActiveVisibleRegistrationImageChanged;

            /// <summary>
            /// These three notifications pass the resolution mode together with an encoder pulse
            /// count, forwarded unchanged by their raise methods.
            /// </summary>
            public event NotifyUpdateSpecialModesHandler NotifyUpdateSpecialModes;
            public event NotifyUpdateDistanceBetweenImagesHandler NotifyUpdateDistanceBetweenImages;
            public event NotifyUpdateTriggerOffsetHandler NotifyUpdateTriggerOffset;

            public event ImageSequenceProgressHandler ImageSequenceReady;
            public event RegistrationAreaChangedHandler RegistrationAreaChanged;

            /// <summary>
            /// Same locked, duplicate-skipping pattern as CylinderSettingsChangedEvent; handlers
            /// receive the single targetPositionInMm value given to RaiseStepperMotorStartedEvent.
            /// </summary>
            private readonly object stepperMotorStarted_EventLock = new object();
            private StepperMotorStartedHandler stepperMotorStarted;
            public event StepperMotorStartedHandler StepperMotorStarted
            {
                add
                {
                    lock (stepperMotorStarted_EventLock)
                    {
                        if (stepperMotorStarted == null || !stepperMotorStarted.GetInvocationList().Contains(value))
                        {
                            stepperMotorStarted += value;
                        }
                    }
                }
                remove
                {
                    lock (stepperMotorStarted_EventLock)
                    {
                        stepperMotorStarted -= value;
                    }
                }
            }

            /// <summary>
            /// Same pattern; handlers receive the currentPositionInMm value given to
            /// RaiseStepperMotorStoppedEvent.
            /// </summary>
            private readonly object stepperMotorStopped_EventLock = new object();
            private StepperMotorStoppedHandler stepperMotorStopped;
            public event StepperMotorStoppedHandler StepperMotorStopped
            {
                add
                {
                    lock (stepperMotorStopped_EventLock)
                    {
                        if (stepperMotorStopped == null || !stepperMotorStopped.GetInvocationList().Contains(value))
                        {
                            stepperMotorStopped += value;
                        }
                    }
                }
                remove
                {
                    lock (stepperMotorStopped_EventLock)
                    {
                        stepperMotorStopped -= value;
                    }
                }
            }

            /// <summary>
            /// Reuses the stepper-stopped delegate type, so its handlers take the same single
            /// double, here the value given to RaiseCalibrationReadyEvent; a handler can be
            /// attached to both events and run for each.
            /// </summary>
            private readonly object calibrationReady_EventLock = new object();
            private StepperMotorStoppedHandler calibrationReady;
            public event StepperMotorStoppedHandler CalibrationReady
            {
                add
                {
                    lock (calibrationReady_EventLock)
                    {
                        if (calibrationReady == null || !calibrationReady.GetInvocationList().Contains(value))
                        {
                            calibrationReady += value;
                        }
                    }
                }
                remove
                {
                    lock (calibrationReady_EventLock)
                    {
                        calibrationReady -= value;
                    }
                }
            }

            /// <summary>
            /// Plain event raised by RaiseForceTakeNewreRerenceImageEvent, so duplicate handlers
            /// are not filtered out.
            /// </summary>
            public event ForceTakeNewReferenceImageHandler ForceTakeNewReferenceImage;

            /// <summary>
            /// Deduplicated; handlers receive only the ResetTriggerOffsetControl value passed to
            /// RaiseSendDistanceBetweenImagesEvent.
            /// </summary>
            private readonly object sendDistanceBetweenImages_EventLock = new object();
            private SendDistanceBetweenImagesHandler sendDistanceBetweenImages;
            public event SendDistanceBetweenImagesHandler SendDistanceBetweenImages
            {
                add
                {
                    lock (sendDistanceBetweenImages_EventLock)
                    {
                        if (sendDistanceBetweenImages == null || !sendDistanceBetweenImages.GetInvocationList().Contains(value))
                        {
                            sendDistanceBetweenImages += value;
                        }
                    }
                }
                remove
                {
                    lock (sendDistanceBetweenImages_EventLock)
                    {
                        sendDistanceBetweenImages -= value;
                    }
                }
            }

            /// <summary>
            /// Deduplicated; unlike SendDistanceBetweenImages it carries an explicit pulse count in
            /// addition to the ResetTriggerOffsetControl value.
            /// </summary>
            private readonly object debugSendDistanceBetweenImages_EventLock = new object();
            private DebugSendDistanceBetweenImagesHandler debugSendDistanceBetweenImages;
            public event DebugSendDistanceBetweenImagesHandler DebugSendDistanceBetweenImages
            {
                add
                {
                    lock (debugSendDistanceBetweenImages_EventLock)
                    {
                        if (debugSendDistanceBetweenImages == null || !debugSendDistanceBetweenImages.GetInvocationList().Contains(value))
                        {
                            debugSendDistanceBetweenImages += value;
                        }
                    }
                }
                remove
                {
                    lock (debugSendDistanceBetweenImages_EventLock)
                    {
                        debugSendDistanceBetweenImages -= value;
                    }
                }
            }

            /// <summary>
            /// Deduplicated; handlers get the offset together with the distance, resolution mode,
            /// encoder resolution and correction factor, in the same order
            /// RaiseSetTriggerOffsetInMmEvent takes them.
            /// </summary>
            private readonly object setTriggerOffsetInMm_EventLock = new object();
            private SetTriggerOffsetInMmHandler setTriggerOffsetInMm;
            public event SetTriggerOffsetInMmHandler SetTriggerOffsetInMm
            {
                add
                {
                    lock (setTriggerOffsetInMm_EventLock)
                    {
                        if (setTriggerOffsetInMm == null || !setTriggerOffsetInMm.GetInvocationList().Contains(value))
                        {
                            setTriggerOffsetInMm += value;
                        }
                    }
                }
                remove
                {
                    lock (setTriggerOffsetInMm_EventLock)
                    {
                        setTriggerOffsetInMm -= value;
                    }
                }
            }

            /// <summary>
            /// Deduplicated; unlike SetTriggerOffsetInMm it carries a delta instead of an absolute
            /// offset and has no correction factor.
            /// </summary>
            private readonly object changeTriggerOffsetInMm_EventLock = new object();
            private ChangeTriggerOffsetInMmHandler changeTriggerOffsetInMm;
            public event ChangeTriggerOffsetInMmHandler ChangeTriggerOffsetInMm
            {
                add
                {
                    lock (changeTriggerOffsetInMm_EventLock)
                    {
                        if (changeTriggerOffsetInMm == null || !changeTriggerOffsetInMm.GetInvocationList().Contains(value))
                        {
                            changeTriggerOffsetInMm += value;
                        }
                    }
                }
                remove
                {
                    lock (changeTriggerOffsetInMm_EventLock)
                    {
                        changeTriggerOffsetInMm -= value;
                    }
                }
            }

            #endregion // Camera_and_LED
            #endregion

            #region SystemProvider_EventRaising

            #region Inspection
            /// <summary>
            /// Each raise method runs handlers synchronously in the order they were attached; an
            /// exception from one handler propagates to the caller and the handlers after it do not
            /// run. With no handler attached the call does nothing.
            /// </summary>
            public void RaiseDistanceBetweenImagesChangedEvent() { if (DistanceBetweenImagesChanged != null) DistanceBetweenImagesChanged(); }
            public void RaiseImageStabilizationRegistrationQualityChangedEvent() { if (ImageStabilizationRegistrationQualityChanged != null) ImageStabilizationRegistrationQualityChanged(); }
            public void RaiseStabilizationRegistrationYChangedEvent() { if (ImageStabilizationRegistrationYChanged != null) ImageStabilizationRegistrationYChanged(); }

            public void RaiseSyncLedsCalibrationCompleteEvent() { if (SyncLedsCalibrationCompleteEvent != null) SyncLedsCalibrationCompleteEvent(); }
            public void RaiseSyncLedsStateChangedEvent(int syncLedsCode) { if (SyncLedsStateChanged != null) SyncLedsStateChanged(syncLedsCode); }
            /// <summary>
            /// Forwards the four values unchanged and in the same order; nothing here checks that
            /// the line position agrees with the sequence line or the repeat counters.
            /// </summary>
            public void RaiseNewLedCodeEvent(long aLineAbsolutePosition, int aLineInSequence, int aRepeatCounterTotalOfSequenceStart, int aRepeatCounterTotalCurrent) { if (NewLedCode != null) NewLedCode(aLineAbsolutePosition, aLineInSequence, aRepeatCounterTotalOfSequenceStart, aRepeatCounterTotalCurrent); }
            public void RaiseSyncLedsRefreshThresholdsOnlyChangedEvent() { if (SyncLedsRefreshThresholdsOnlyChanged != null) SyncLedsRefreshThresholdsOnlyChanged(); }

            public void RaiseTakeReferenceImageChangedEvent() { if (TakeReferenceImageChanged != null) TakeReferenceImageChanged(); }
            public void RaiseNumberOfReferenceImagesTakenSinceLastProgramResetChangedEvent() { if (NumberOfReferenceImagesTakenSinceLastProgramResetChanged != null) NumberOfReferenceImagesTakenSinceLastProgramResetChanged(); }
            public void RaiseImageStabilizationEnabledChangedEvent() { if (ImageStabilizationEnabledChanged != null) ImageStabilizationEnabledChanged(); }
            /// <summary>
            /// The distance parameter is a ushort, so callers must supply a pulse count from 0 to
            /// 65535 before it reaches handlers.
            /// </summary>
            public void RaiseNotifyUpdateSpecialModesEvent(bool fullResolution, ushort currentDistanceBetweenImages_EncoderPulses) { NotifyUpdateSpecialModes?.Invoke(fullResolution, currentDistanceBetweenImages_EncoderPulses); }
            /// <summary>
            /// Unlike RaiseSendDistanceBetweenImagesEvent, this notification carries the resolution
            /// flag and a pulse count alongside the reset control value.
            /// </summary>
            public void RaiseNotifyUpdateDistanceBetweenImagesEvent(bool fullResolution, int encoderPulses, ResetTriggerOffsetControl resetTriggerOffsetControl) { NotifyUpdateDistanceBetweenImages?.Invoke(fullResolution, encoderPulses, resetTriggerOffsetControl); }
            public void RaiseNotifyUpdateTriggerOffsetEvent(bool fullResolution, int encoderPulses) { NotifyUpdateTriggerOffset?.Invoke(fullResolution, encoderPulses); }
            public void RaiseActiveVisibleRegistrationImageChangedEvent() { if (ActiveVisibleRegistrationImageChanged != null) ActiveVisibleRegistrationImageChanged(); }

            /// <summary>
            /// Passes both buffers, the image counters, the top-line values and the used row and
            /// column counts straight through; this method neither checks that currentImage lies
            /// within totalImages nor disposes either buffer.
            /// </summary>
            public void RaiseImageSequenceReadyEvent(ExclusiveNativeBuffer referenceImageSequence, int currentImage, int totalImages, bool complete, ExclusiveNativeBuffer ringBuffer, int repeatTopLine, int ledCodeTopLine, int usedRows, int usedColumns) { if (ImageSequenceReady != null) ImageSequenceReady(referenceImageSequence, currentImage, totalImages, complete, ringBuffer, repeatTopLine, ledCodeTopLine, usedRows, usedColumns); }

            /// <summary>
            /// These raise methods invoke the private backing fields rather than the events,
            /// because an event with custom accessors cannot be invoked by its name and the
            /// accessors keep the handlers in those fields.
            /// </summary>
            public void RaiseStepperMotorStartedEvent(double targetPositionInMm) { stepperMotorStarted?.Invoke(targetPositionInMm); }
            public void RaiseStepperMotorStoppedEvent(double currentPositionInMm) { stepperMotorStopped?.Invoke(currentPositionInMm); }
            public void RaiseCalibrationReadyEvent(double currentPositionInMm) { calibrationReady?.Invoke(currentPositionInMm); }
            public void RaiseForceTakeNewreRerenceImageEvent() { if (ForceTakeNewReferenceImage != null) ForceTakeNewReferenceImage(); }
            public void RaiseSendDistanceBetweenImagesEvent(ResetTriggerOffsetControl resetTriggerOffsetControl) { sendDistanceBetweenImages?.Invoke(resetTriggerOffsetControl); }

            public void RaiseDebugSendDistanceBetweenImagesEvent(int pulses, ResetTriggerOffsetControl resetTriggerOffsetControl) { debugSendDistanceBetweenImages?.Invoke(pulses, resetTriggerOffsetControl); }
            /// <summary>
            /// Hands the five values to handlers in the same order without converting or validating
            /// them, so a zero encoder resolution or correction factor reaches handlers as given.
            /// </summary>
            public void RaiseSetTriggerOffsetInMmEvent(double aTriggerOffset_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm, double aCorrectionFactor)
            {
                setTriggerOffsetInMm?.Invoke(aTriggerOffset_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm, aCorrectionFactor);
            }
            /// <summary>
            /// Same shape as the absolute form but with a delta and no correction factor; a
            /// negative delta is passed through unchanged.
            /// </summary>
            public void RaiseChangeTriggerOffsetInMmEvent(double aDelta_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm)
            {
                changeTriggerOffsetInMm?.Invoke(aDelta_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm);
            }
            /// <summary>
            /// Rectangle is a value type, so each handler receives its own copy of the registration
            /// area and changing it does not affect the caller's value.
            /// </summary>
            public void RaiseRegistrationAreaChangedEvent(Rectangle registrationArea) { if (RegistrationAreaChanged != null) RegistrationAreaChanged(registrationArea); }
            /// <summary>
            /// Invokes the deduplicated backing delegate, so a handler attached several times
            /// through CylinderSettingsChangedEvent still runs only once.
            /// </summary>
            public void RaiseCylinderSettingsChangedEvent()
            {
                cylinderSettingsChangedEvent?.Invoke();
            }
            public void RaiseCameraPositionCalibrationActivatedEvent() { CameraPositionCalibrationActivated?.Invoke(); } 
            #endregion

            #endregion
        }
        #endregion

        /// <summary>
        /// The reference-image, inspection and settings events below follow the same per-event lock
        /// and duplicate-skipping pattern as the nested provider's deduplicated events.
        /// </summary>
        private readonly object grabNewReferenceImageEvent_EventLock = new object();
        private SenderHandler grabNewReferenceImageEvent;
        public event SenderHandler GrabNewReferenceImageEvent
        {
            add
            {
                lock (grabNewReferenceImageEvent_EventLock)
                {
                    if (grabNewReferenceImageEvent == null || !grabNewReferenceImageEvent.GetInvocationList().Contains(value))
                    {
                        grabNewReferenceImageEvent += value;
                    }
                }
            }
            remove
            {
                lock (grabNewReferenceImageEvent_EventLock)
                {
                    grabNewReferenceImageEvent -= value;
                }
            }
        }

        /// <summary>
        /// Kept separate from GrabNewReferenceImageEvent, with its own lock, so single-image and
        /// sequence requests reach different handlers.
        /// </summary>
        private readonly object grabNewReferenceImageSequenceEvent_EventLock = new object();
        private SenderHandler grabNewReferenceImageSequenceEvent;
        public event SenderHandler GrabNewReferenceImageSequenceEvent
        {
            add
            {
                lock (grabNewReferenceImageSequenceEvent_EventLock)
                {
                    if (grabNewReferenceImageSequenceEvent == null || !grabNewReferenceImageSequenceEvent.GetInvocationList().Contains(value))
                    {
                        grabNewReferenceImageSequenceEvent += value;
                    }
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

        /// <summary>
        /// Discard notifications come as a single-image event and a sequence event;
        /// RaiseSystemEvents raises only the single-image one.
        /// </summary>
        private readonly object discardReferenceImageEvent_EventLock = new object();
        private SenderHandler discardReferenceImageEvent;
        public event SenderHandler DiscardReferenceImageEvent
        {
            add
            {
                lock (discardReferenceImageEvent_EventLock)
                {
                    if (discardReferenceImageEvent == null || !discardReferenceImageEvent.GetInvocationList().Contains(value))
                    {
                        discardReferenceImageEvent += value;
                    }
                }
            }
            remove
            {
                lock (discardReferenceImageEvent_EventLock)
                {
                    discardReferenceImageEvent -= value;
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
                    {
                        discardReferenceImageSequenceEvent += value;
                    }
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

        /// <summary>
        /// Raised by RaiseDeactivateInspectionEvent when its flag is false, which is also the path
        /// RaiseSystemEvents takes.
        /// </summary>
        private readonly object deactivateInspectionEvent_EventLock = new object();
        private SenderHandler deactivateInspectionEvent;
        public event SenderHandler DeactivateInspectionEvent
        {
            add
            {
                lock (deactivateInspectionEvent_EventLock)
                {
                    if (deactivateInspectionEvent == null || !deactivateInspectionEvent.GetInvocationList().Contains(value))
                    {
                        deactivateInspectionEvent += value;
                    }
                }
            }
            remove
            {
                lock (deactivateInspectionEvent_EventLock)
                {
                    deactivateInspectionEvent -= value;
                }
            }
        }

        private readonly object updateSettingsWindowEvent_EventLock = new object();
        private SenderHandler updateSettingsWindowEvent;
        public event SenderHandler UpdateSettingsWindowEvent
        {
            add
            {
                lock (updateSettingsWindowEvent_EventLock)
                {
                    if (updateSettingsWindowEvent == null || !updateSettingsWindowEvent.GetInvocationList().Contains(value))
                    {
                        updateSettingsWindowEvent += value;
                    }
                }
            }
            remove
            {
                lock (updateSettingsWindowEvent_EventLock)
                {
                    updateSettingsWindowEvent -= value;
                }
            }
        }

        /// <summary>
        /// Raised instead of DeactivateInspectionEvent, never together with it, when
        /// RaiseDeactivateInspectionEvent is called with true; a handler that must react to both
        /// cases has to attach to both events.
        /// </summary>
        private readonly object deactivateInspectionAndDisableInspectionButtonEvent_EventLock = new object();
        private SenderHandler deactivateInspectionAndDisableInspectionButtonEvent;
        public event SenderHandler DeactivateInspectionAndDisableInspectionButtonEvent
        {
            add
            {
                lock (deactivateInspectionAndDisableInspectionButtonEvent_EventLock)
                {
                    if (deactivateInspectionAndDisableInspectionButtonEvent == null || !deactivateInspectionAndDisableInspectionButtonEvent.GetInvocationList().Contains(value))
                    {
                        deactivateInspectionAndDisableInspectionButtonEvent += value;
                    }
                }
            }
            remove
            {
                lock (deactivateInspectionAndDisableInspectionButtonEvent_EventLock)
                {
                    deactivateInspectionAndDisableInspectionButtonEvent -= value;
                }
            }
        }

        /// <summary>
        /// Plain events; RaiseChangeWasteModeEvent is also reached through the waste-mode flag in
        /// RaiseSystemEvents.
        /// </summary>
        public event SenderHandler InspectionMethodChangedEvent;
        public event SenderHandler ChangeWasteModeEvent;

        private readonly object updateInfosEvent_EventLock = new object();
        private SenderHandler updateInfosEvent;
        public event SenderHandler UpdateInfosEvent
        {
            add
            {
                lock (updateInfosEvent_EventLock)
                {
                    if (updateInfosEvent == null || !updateInfosEvent.GetInvocationList().Contains(value))
                    {
                        updateInfosEvent += value;
                    }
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
        /// <summary>
        /// Starts with an empty handler that nothing outside the event refers to and so cannot be
        /// removed; the delegate therefore stays non-null and RaiseReadyForInspectionEvent calls it
        /// without a null check.
        /// </summary>
        public event BoolSenderHandler ReadyForInspectionEvent = (bool a) => { };
        /// <summary>
        /// The argument is a nullable bool, so handlers must treat null as a third case besides
        /// true and false.
        /// </summary>
        public event NullableBoolSenderHandler LoadNewJobEvent;
        /// <summary>
        /// Also starts with an empty handler; the first string is the path and the second the
        /// article name, in the order RaiseSaveJobEvent and RaiseLoadJobEvent take them.
        /// </summary>
        public event System.Action<string, string> SaveJobEvent = (string a, string b) => { };
        public event System.Action<string, string> LoadJobEvent = (string a, string b) => { };
        public event RequestProductionStateChangeEventHandler RequestProductionStateChangeEvent;
        public event RequestStrobeWindowUpdateEventHandler RequestStrobeWindowUpdateEvent;
        public event StrobeWindowUpdateCompletedEventHandler StrobeWindowUpdateCompletedEvent;
        public event StrobeWindowZoomChangedEventHandler StrobeWindowZoomChangedEvent;
        public event StrobeWindowChangeSuppressShowImageBufferStateEventHandler StrobeWindowChangeSuppressShowImageBufferStateEvent;

        /// <summary>
        /// Lock and backing delegate for TCLiveWindowPositionChangedEvent, declared ahead of the
        /// plain events below but used only by its accessors and by
        /// RaiseTCLiveWindowPositionChangedEvent.
        /// </summary>
        private readonly object tCLiveWindowPositionChangedEvent_EventLock = new object();
        private SenderHandler tCLiveWindowPositionChangedEvent;
        public event SenderHandler MeasurementZoneSettingsChangedEvent;
        public event SenderHandler RefreshReferenceImageEvent;
        public event SenderHandler DistanceMonitoringConfigurationChangedEvent;
        public event SenderHandler BeforeDialogShownEvent;
        public event NamedSenderHandler AfterDialogClosedEvent;

        public event SenderHandler TCLiveWindowPositionChangedEvent
        {
            add
            {
                lock (tCLiveWindowPositionChangedEvent_EventLock)
                {
                    if (tCLiveWindowPositionChangedEvent == null || !tCLiveWindowPositionChangedEvent.GetInvocationList().Contains(value))
                    {
                        tCLiveWindowPositionChangedEvent += value;
                    }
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

        /// <summary>
        /// Deduplicated; handlers receive the doRestartLiveView flag passed to
        /// RaiseLoadNewJobFinishedEvent.
        /// </summary>
        private readonly object loadNewJobFinishedEvent_EventLock = new object();
        private LoadNewJobFinishedHandler loadNewJobFinishedEvent;
        public event LoadNewJobFinishedHandler LoadNewJobFinishedEvent
        {
            add
            {
                lock (loadNewJobFinishedEvent_EventLock)
                {
                    if (loadNewJobFinishedEvent == null || !loadNewJobFinishedEvent.GetInvocationList().Contains(value))
                    {
                        loadNewJobFinishedEvent += value;
                    }
                }
            }
            remove
            {
                lock (loadNewJobFinishedEvent_EventLock)
                {
                    loadNewJobFinishedEvent -= value;
                }
            }
        }

        /// <summary>
        /// Plain events that show or hide debug pages; each takes one bool that its raise method
        /// forwards unchanged, so the handlers decide between showing and hiding.
        /// </summary>
        public event ToggleDebugButtonsHandler ToggleDebugButtons;
        public event ToggleTCDebugPageHandler ToggleTCDebugPage;
        public event ToggleWorkflowDebugPageHandler ToggleWorkflowDebugPage;
        public event ToggleDMDebugPageHandler ToggleDMDebugPage;
        public event ToggleFilmRecorderPageHandler ToggleFilmRecorderPage;

        /// <summary>
        /// Created together with each outer instance, so camera raisers and subscribers connect
        /// only when both go through this field of the same outer object.
        /// </summary>
        public nqTraversingCameraSystemProvider TraversingCamera = new nqTraversingCameraSystemProvider();

        #region SystemProvider_EventRaising
        /// <summary>
        /// Calls the delegate directly because the empty initial handler keeps it non-null.
        /// </summary>
        public void RaiseReadyForInspectionEvent(bool isReady) { ReadyForInspectionEvent(isReady); }        
        public void RaiseGrabNewReferenceImageEvent() { grabNewReferenceImageEvent?.Invoke(); }
        public void RaiseGrabNewReferenceImageSequenceEvent() { grabNewReferenceImageSequenceEvent?.Invoke(); }
        public void RaiseDiscardReferenceImageEvent() { discardReferenceImageEvent?.Invoke(); }
        public void RaiseDiscardReferenceImageSequenceEvent() { discardReferenceImageSequenceEvent?.Invoke(); }

        /// <summary>
        /// The flag selects exactly one of two events: false, the default, raises
        /// DeactivateInspectionEvent; true raises
        /// DeactivateInspectionAndDisableInspectionButtonEvent. Example:
        /// RaiseDeactivateInspectionEvent(true) does not notify handlers attached only to
        /// DeactivateInspectionEvent.
        /// </summary>
        public void RaiseDeactivateInspectionEvent(bool disableInspectionButton = false)
        {
            if (!disableInspectionButton)
            {
                deactivateInspectionEvent?.Invoke();
            }
            else
            {
                deactivateInspectionAndDisableInspectionButtonEvent?.Invoke();
            }
        }

        public void RaiseUpdateSettingsWindowEvent() { updateSettingsWindowEvent?.Invoke(); }
        public void RaiseInspectionMethodChangedEvent() { InspectionMethodChangedEvent?.Invoke(); }
        public void RaiseChangeWasteModeEvent() { ChangeWasteModeEvent?.Invoke(); }
        public void RaiseUpdateInfosEvent() { updateInfosEvent?.Invoke(); }
        public void RaiseToggleDebugButtonsEvent(bool showButtons) { if (ToggleDebugButtons != null) ToggleDebugButtons(showButtons); }
        public void RaiseToggleTCDebugPageEvent(bool showTCDebugPage) { if (ToggleTCDebugPage != null) ToggleTCDebugPage(showTCDebugPage); }
        public void RaiseToggleWorkflowDebugPageEvent(bool showWorkflowDebugPage) { if (ToggleWorkflowDebugPage != null) ToggleWorkflowDebugPage(showWorkflowDebugPage); }
        public void RaiseToggleDMDebugPageEvent(bool shoDMDebugPage) { if (ToggleDMDebugPage != null) ToggleDMDebugPage(shoDMDebugPage); }
        public void RaiseToggleFilmRecorderPageEvent(bool showFilmRecorderPage) { if (ToggleFilmRecorderPage != null) ToggleFilmRecorderPage(showFilmRecorderPage); }
        /// <summary>
        /// Forwards the nullable flag as given, so null reaches handlers unchanged.
        /// </summary>
        public void RaiseLoadNewJobEvent(bool? showInspectionSettings) { LoadNewJobEvent?.Invoke(showInspectionSettings); }
        /// <summary>
        /// No null check is needed here because SaveJobEvent and LoadJobEvent both start with empty
        /// handlers.
        /// </summary>
        public void RaiseSaveJobEvent(string path, string articleName) { SaveJobEvent(path, articleName); }
        public void RaiseLoadJobEvent(string path, string articleName) { LoadJobEvent(path, articleName); }
        public void RaiseMeasurementZoneSettingsChangedEvent() { MeasurementZoneSettingsChangedEvent?.Invoke(); }
        public void RaiseRefreshReferenceImageEvent() { RefreshReferenceImageEvent?.Invoke(); }
        public void RaiseDistanceMonitoringConfigurationChangedEvent() { DistanceMonitoringConfigurationChangedEvent?.Invoke(); }
        public void RaiseBeforeDialogShownEvent() { BeforeDialogShownEvent?.Invoke(); }
        public void RaiseAfterDialogClosedEventEvent(string name) { AfterDialogClosedEvent?.Invoke(name); }
        /// <summary>
        /// Invokes the deduplicated backing delegate with the caller's flag.
        /// </summary>
        public void RaiseLoadNewJobFinishedEvent(bool doRestartLiveView) { loadNewJobFinishedEvent?.Invoke(doRestartLiveView); }
        public void RaiseTCLiveWindowPositionChangedEvent() { tCLiveWindowPositionChangedEvent?.Invoke(); }
        /// <summary>
        /// Forwards the confirmationRequired flag unchanged; this class does not ask for the
        /// confirmation itself.
        /// </summary>
        public void RaiseRequestProductionStateChangeEvent(bool confirmationRequired) { RequestProductionStateChangeEvent?.Invoke(confirmationRequired); }
        public void RaiseRequestStrobeWindowUpdateEvent() { RequestStrobeWindowUpdateEvent?.Invoke(); }
        public void RaiseStrobeWindowUpdateCompletedEvent() { StrobeWindowUpdateCompletedEvent?.Invoke(); }
        public void RaiseStrobeWindowZoomChangedEvent() { StrobeWindowZoomChangedEvent?.Invoke(); }
        public void RaiseStrobeWindowChangeSuppressShowImageBufferStateEvent(bool doSuppress) { StrobeWindowChangeSuppressShowImageBufferStateEvent?.Invoke(doSuppress); } 
        #endregion SystemProvider_EventRaising

        #region Events

        /// <summary>
        /// Tests each of the four flags on its own, so one call can raise several events, always in
        /// this order: discard reference image, deactivate inspection, waste mode change, settings
        /// window update. Example: a value combining seDiscardReferenceImage and
        /// seUpdateSettingsWindow raises the discard event first and the settings update last,
        /// skipping the two in between. Flags other than these four raise nothing here.
        /// </summary>
        public void RaiseSystemEvents(SystemEvents systemEvents)
        {
            if (systemEvents.HasFlag(SystemEvents.seDiscardReferenceImage)) RaiseDiscardReferenceImageEvent();

            // Uses the default argument, so only DeactivateInspectionEvent fires and this path
            // never disables the inspection button.
            if (systemEvents.HasFlag(SystemEvents.seDeactivateInspection)) RaiseDeactivateInspectionEvent();

            if (systemEvents.HasFlag(SystemEvents.seWasteModeChanged)) RaiseChangeWasteModeEvent();

            // Runs last, and because every handler runs synchronously, settings-window handlers
            // see whatever the earlier handlers in this call changed.
            if (systemEvents.HasFlag(SystemEvents.seUpdateSettingsWindow)) RaiseUpdateSettingsWindowEvent();
        }

        #endregion
    }
}

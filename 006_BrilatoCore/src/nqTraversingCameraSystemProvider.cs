/*
 * Acts as a notification hub for the traversing camera system: components subscribe to its events,
 * and other code calls the matching Raise method, which invokes every subscriber synchronously on
 * the calling thread. Eight events use explicit add and remove accessors over private delegate
 * fields, each guarded by its own lock, and these ignore a handler that is already subscribed. The
 * remaining events are field-like, so the same handler can be added more than once. Apart from the
 * subscriber lists the class keeps no state, and raising an event that has no subscribers does
 * nothing.
 */
using System;
using System.Drawing;
using System.Linq;
using Native;
using TubeHardware;

namespace Brilato.Core
{
    public class nqTraversingCameraSystemProvider
    {
        /// <summary>
        /// Each explicitly implemented event has its own lock, so subscribing to one event never
        /// waits on another. The raise methods read the delegate fields without taking these locks;
        /// this works because delegates are immutable and += and -= store a new delegate in the
        /// field rather than changing the old one.
        /// </summary>
        private readonly object cylinderSettingsChangedEvent_EventLock = new object();
        private readonly object stepperMotorStarted_EventLock = new object();
        private readonly object stepperMotorStopped_EventLock = new object();
        private readonly object calibrationReady_EventLock = new object();
        private readonly object sendDistanceBetweenImages_EventLock = new object();
        private readonly object debugSendDistanceBetweenImages_EventLock = new object();
        private readonly object setTriggerOffsetInMm_EventLock = new object();
        private readonly object changeTriggerOffsetInMm_EventLock = new object();
        /// <summary>
        /// Backing delegates for the explicitly implemented events; a null field means the event
        /// has no subscribers.
        /// </summary>
        private SenderHandler cylinderSettingsChangedEvent;
        private StepperMotorStartedHandler stepperMotorStarted;
        private StepperMotorStoppedHandler stepperMotorStopped;
        private StepperMotorStoppedHandler calibrationReady;
        private SendDistanceBetweenImagesHandler sendDistanceBetweenImages;
        private DebugSendDistanceBetweenImagesHandler debugSendDistanceBetweenImages;
        private SetTriggerOffsetInMmHandler setTriggerOffsetInMm;
        private ChangeTriggerOffsetInMmHandler changeTriggerOffsetInMm;

        /// <summary>
        /// Field-like events such as this one add handlers without a duplicate check, so a handler
        /// subscribed twice runs twice on each raise and needs two removals.
        /// </summary>
        public event SenderHandler DistanceBetweenImagesChanged;

        public event SenderHandler ImageStabilizationRegistrationQualityChanged;

        public event SenderHandler ImageStabilizationRegistrationYChanged;

        public event SenderHandler CylinderSettingsChangedEvent
        {
            add
            {
                lock (cylinderSettingsChangedEvent_EventLock)
                {
                    // Delegate equality treats the same method on the same target instance as a
                    // duplicate, and such an add is silently ignored. A repeated subscription
                    // therefore still needs only one removal, and the handler runs once per raise.
                    if (cylinderSettingsChangedEvent == null || !cylinderSettingsChangedEvent.GetInvocationList().Contains(value))
                    {
                        cylinderSettingsChangedEvent += value;
                    }
                }
            }
            remove
            {
                lock (cylinderSettingsChangedEvent_EventLock)
                {
                    // Removing a handler that was never added leaves the list unchanged; removing
                    // the last handler sets the field back to null.
                    cylinderSettingsChangedEvent -= value;
                }
            }
        }

        public event SenderHandler CameraPositionCalibrationActivated;
        public event SyncLedsChangedHandler SyncLedsStateChanged;
        public event NewLedCodeHandler NewLedCode;
        public event SenderHandler SyncLedsRefreshThresholdsOnlyChanged;
        public event SenderHandler TakeReferenceImageChanged;
        public event SenderHandler NumberOfReferenceImagesTakenSinceLastProgramResetChanged;
        public event SenderHandler ImageStabilizationEnabledChanged;
        public event SenderHandler ActiveVisibleRegistrationImageChanged;
        public event NotifyUpdateSpecialModesHandler NotifyUpdateSpecialModes;
        public event NotifyUpdateDistanceBetweenImagesHandler NotifyUpdateDistanceBetweenImages;
        public event NotifyUpdateTriggerOffsetHandler NotifyUpdateTriggerOffset;
        public event ImageSequenceProgressHandler ImageSequenceReady;

        public event RegistrationAreaChangedHandler RegistrationAreaChanged;
        /// <summary>
        /// Uses the same duplicate-rejecting pattern as CylinderSettingsChangedEvent, with a
        /// separate lock.
        /// </summary>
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
        /// Has the same handler type as StepperMotorStopped, so subscribers also receive a position
        /// in mm. It has its own subscriber list, however, and is invoked only by
        /// RaiseCalibrationReadyEvent.
        /// </summary>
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
        public event ForceTakeNewReferenceImageHandler ForceTakeNewReferenceImage;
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
        /// <summary>
        /// Handlers run one after another on the caller's thread. If one throws, the exception
        /// reaches the caller and the handlers after it are not run.
        /// </summary>
        public void RaiseDistanceBetweenImagesChangedEvent()
        {
            if (DistanceBetweenImagesChanged != null)
            {
                DistanceBetweenImagesChanged();
            }
        }

        public void RaiseImageStabilizationRegistrationQualityChangedEvent()
        {
            if (ImageStabilizationRegistrationQualityChanged != null)
            {
                ImageStabilizationRegistrationQualityChanged();
            }
        }
        public void RaiseStabilizationRegistrationYChangedEvent()
        {
            if (ImageStabilizationRegistrationYChanged != null)
            {
                ImageStabilizationRegistrationYChanged();
            }
        }
        /// <summary>
        /// Passes the code on unchanged; this class gives it no meaning and does not check its
        /// range.
        /// </summary>
        public void RaiseSyncLedsStateChangedEvent(int syncLedsCode)
        {
            if (SyncLedsStateChanged != null)
            {
                SyncLedsStateChanged(syncLedsCode);
            }
        }
        /// <summary>
        /// Forwards the absolute line position and the three counters unchanged and in the same
        /// order as the handler's parameters.
        /// </summary>
        public void RaiseNewLedCodeEvent(long aLineAbsolutePosition, int aLineInSequence, int aRepeatCounterTotalOfSequenceStart, int aRepeatCounterTotalCurrent)
        {
            if (NewLedCode != null)
            {
                NewLedCode(aLineAbsolutePosition, aLineInSequence, aRepeatCounterTotalOfSequenceStart, aRepeatCounterTotalCurrent);
            }
        }
        public void RaiseSyncLedsRefreshThresholdsOnlyChangedEvent()
        {
            if (SyncLedsRefreshThresholdsOnlyChanged != null)
            {
                SyncLedsRefreshThresholdsOnlyChanged();
            }
        }
        public void RaiseTakeReferenceImageChangedEvent()
        {
            if (TakeReferenceImageChanged != null)
            {
                TakeReferenceImageChanged();
            }
        }
        public void RaiseNumberOfReferenceImagesTakenSinceLastProgramResetChangedEvent()
        {
            if (NumberOfReferenceImagesTakenSinceLastProgramResetChanged != null)
            {
                NumberOfReferenceImagesTakenSinceLastProgramResetChanged();
            }
        }
        public void RaiseImageStabilizationEnabledChangedEvent()
        {
            if (ImageStabilizationEnabledChanged != null)
            {
                ImageStabilizationEnabledChanged();
            }
        }

        /// <summary>
        /// Unlike the other two notify-update methods, this one limits the pulse count to ushort,
        /// that is 0 to 65535, so callers must narrow larger values before calling.
        /// </summary>
        public void RaiseNotifyUpdateSpecialModesEvent(bool fullResolution, ushort currentDistanceBetweenImages_EncoderPulses)
        {
            if(NotifyUpdateSpecialModes != null)
            {
                NotifyUpdateSpecialModes(fullResolution, currentDistanceBetweenImages_EncoderPulses);
            }
        }
        /// <summary>
        /// Takes the pulse count as a full 32-bit int and forwards the reset control value
        /// unchanged.
        /// </summary>
        public void RaiseNotifyUpdateDistanceBetweenImagesEvent(bool fullResolution, Int32 encoderPulses, ResetTriggerOffsetControl resetTriggerOffsetControl)
        {
            if(NotifyUpdateDistanceBetweenImages != null)
            {
                NotifyUpdateDistanceBetweenImages(fullResolution, encoderPulses, resetTriggerOffsetControl);
            }
        }
        public void RaiseNotifyUpdateTriggerOffsetEvent(bool fullResolution, int encoderPulses)
        {
            if(NotifyUpdateTriggerOffset != null)
            {
                NotifyUpdateTriggerOffset(fullResolution, encoderPulses);
            }
        }
        public void RaiseActiveVisibleRegistrationImageChangedEvent()
        {
            if (ActiveVisibleRegistrationImageChanged != null)
            {
                ActiveVisibleRegistrationImageChanged();
            }
        }
        /// <summary>
        /// Forwards all nine arguments unchanged. Neither buffer is disposed or modified here, so
        /// the caller and the subscribers decide how long the buffers live.
        /// </summary>
        public void RaiseImageSequenceReadyEvent(ExclusiveNativeBuffer referenceImageSequence, int currentImage, int totalImages, bool complete, ExclusiveNativeBuffer ringBuffer, int repeatTopLine, int ledCodeTopLine, int usedRows, int usedColumns)
        {
            if (ImageSequenceReady != null)
            {
                ImageSequenceReady(referenceImageSequence, currentImage, totalImages, complete, ringBuffer, repeatTopLine, ledCodeTopLine, usedRows, usedColumns);
            }
        }
        /// <summary>
        /// The delegate field is copied into a local before the null test. A concurrent unsubscribe
        /// that clears the field between the test and the call then cannot leave a null delegate to
        /// invoke. Every raise method for an explicitly implemented event uses this same snapshot.
        /// </summary>
        public void RaiseStepperMotorStartedEvent(double targetPositionInMm)
        {
            var handler = stepperMotorStarted;
            if (handler != null)
            {
                handler(targetPositionInMm);
            }
        }
        /// <summary>
        /// Handlers receive the position in mm at which the motor stopped.
        /// </summary>
        public void RaiseStepperMotorStoppedEvent(double currentPositionInMm)
        {
            var handler = stepperMotorStopped;
            if (handler != null)
            {
                handler(currentPositionInMm);
            }
        }
        /// <summary>
        /// Invokes only CalibrationReady subscribers; StepperMotorStopped subscribers are not
        /// notified even though the handler type is the same.
        /// </summary>
        public void RaiseCalibrationReadyEvent(double currentPositionInMm)
        {
            var handler = calibrationReady;
            if (handler != null)
            {
                handler(currentPositionInMm);
            }
        }
        public void RaiseForceTakeNewreRerenceImageEvent()
        {
            if (ForceTakeNewReferenceImage != null)
            {
                ForceTakeNewReferenceImage();
            }
        }
        /// <summary>
        /// Handlers receive only the reset control value, so the distance itself must be obtained
        /// elsewhere.
        /// </summary>
        public void RaiseSendDistanceBetweenImagesEvent(TubeHardware.ResetTriggerOffsetControl resetTriggerOffsetControl)
        {
            var handler = sendDistanceBetweenImages;
            if (handler != null)
            {
                handler(resetTriggerOffsetControl);
            }
        }

        /// <summary>
        /// Like RaiseSendDistanceBetweenImagesEvent, but it also carries an explicit pulse count,
        /// which is forwarded unchanged.
        /// </summary>
        public void RaiseDebugSendDistanceBetweenImagesEvent(int pulses, ResetTriggerOffsetControl resetTriggerOffsetControl)
        {
            var handler = debugSendDistanceBetweenImages;
            if (handler != null)
            {
                handler(pulses, resetTriggerOffsetControl);
            }
        }
        /// <summary>
        /// Forwards offset, image distance, encoder resolution and correction factor in that order;
        /// no unit conversion or validation is done here.
        /// </summary>
        public void RaiseSetTriggerOffsetInMmEvent(double aTriggerOffset_mm, double aDistanceBetweenImages_mm, double aEncoderResolution_mm, double aCorrectionFactor)
        {
            var handler = setTriggerOffsetInMm;
            if (handler != null)
            {
                handler(aTriggerOffset_mm, aDistanceBetweenImages_mm, aEncoderResolution_mm, aCorrectionFactor);
            }
        }

        /// <summary>
        /// Carries a delta rather than an absolute offset and, unlike
        /// RaiseSetTriggerOffsetInMmEvent, passes no correction factor.
        /// </summary>
        public void RaiseChangeTriggerOffsetInMmEvent(double aDelta_mm, double aDistanceBetweenImages_mm, double aEncoderResolution_mm)
        {
            var handler = changeTriggerOffsetInMm;
            if (handler != null)
            {
                handler(aDelta_mm, aDistanceBetweenImages_mm, aEncoderResolution_mm);
            }
        }
        /// <summary>
        /// Rectangle is a struct, so each subscriber receives a copy, and changes a subscriber
        /// makes to it do not affect the caller's value.
        /// </summary>
        public void RaiseRegistrationAreaChangedEvent(Rectangle registrationArea)
        {
            if (RegistrationAreaChanged != null)
            {
                RegistrationAreaChanged(registrationArea);
            }
        }

		public void RaiseCylinderSettingsChangedEvent()
		{
			// Takes a snapshot of the backing field for the same reason as in
			// RaiseStepperMotorStartedEvent.
			var cylinderSettingsChanged = cylinderSettingsChangedEvent;
			if (cylinderSettingsChanged != null)
			{
				cylinderSettingsChanged();
			}
		}


		/// <summary>
		/// Handlers take no arguments; the event only signals that calibration of the camera
		/// position was activated.
		/// </summary>
		public void RaiseCameraPositionCalibrationActivatedEvent()
		{
            if (CameraPositionCalibrationActivated != null)
            {
                CameraPositionCalibrationActivated();
            }
		}
	}
}

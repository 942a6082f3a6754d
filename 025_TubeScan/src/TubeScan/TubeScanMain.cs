/*
 * Runs the per-repeat inspection path of the main form and the UI actions around inspection state,
 * defect images and the reference image. ProcessStripedBitmapRingBufferSnapshot takes a circular
 * snapshot of the striped ring buffer and registers the repeat, counting a skipped repeat when
 * needed. It then records film, applies the camera repeat offset and lets reference handling run.
 * After that it evaluates stripe events such as machine stops and camera emergency errors, builds
 * an IRegisteredRepeat, drives the InspectionActive output and injects test defects before
 * inspection, the roll map and the live window update. m_machineStopPending and machineStopRepeat
 * carry a machine stop from one call to the next. m_suppressRefreshReference is set by
 * DiscardReferenceImage and blocks RefreshReferenceImageInTubeScanMain until ShowNewReference
 * clears it. The remaining methods switch inspection on or off, show defect-queue or roll-map
 * images and enable or disable controls on the UI thread.
 */
#region Using directives

using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.Windows.Forms;
using System.Windows.Threading;
using AuxiliaryFunctions;
using ImageUI.WpfControls;
using Brilato.Core;
using Brilato.Core.DistanceMonitoring;
using Brilato.Core.Film;
using Brilato.Licensing;
using JalbeNix.Controller.Contracts;
using JalbeNix.DeltaE.Configuration;
using JalbeNix.Lanes;
using Resources = TubeScan.Properties.Resources;
using JalbeNix.NumberRecognition;
using JalbeNix.ServiceRegistry;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.ReferenceImage;
using TubeHardware;
using TubeInterop;
using TubeRecorder;
using TubeResources;
using TubeScan.Commands;
using TubeScan.Properties;
using TubeSpeedAlgorithms;
using TubeSystem;
using TubeSystem.Objects.Bookmarks;
using TubeSystem.Objects.Orders;
using Native;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

#endregion

namespace TubeScan
{
    public partial class TubeScanMain : Form, ITSDebug
    {
        #region Configs

        /// <summary>
        /// These accessors look up a Settings entry by key and cast it with 'as', so each yields
        /// null when the entry has a different type.
        /// </summary>
        private DeltaEZoneSettings DeltaEZoneSettings => Settings[SettingsType.DeltaEZone] as DeltaEZoneSettings;

        private BarcodeZoneSettings BarcodeZoneSettings => Settings[SettingsType.BarcodeZone] as BarcodeZoneSettings;

        private NumberRecognitionZoneSettings NumberRecognitionZoneSettings =>
            Settings[SettingsType.NumberRecognitionZone] as NumberRecognitionZoneSettings;

        /// <summary>
        /// Holds the machine-stop state between calls of ProcessStripedBitmapRingBufferSnapshot. It
        /// seeds machineStopped at the start of a call and is written back after VerifyMachineStop,
        /// so a stop keeps later repeats unprocessible until the resume count is reached.
        /// </summary>
        private bool m_machineStopPending;
        #endregion

        /// <summary>
        /// Processes one repeat and returns its snapshot. processedLines is a value parameter that
        /// the registration, the shift and reference handling adjust by ref, so the changes stay
        /// local and end up in the Line of the registered repeat. repeatCounterTotal can be raised
        /// by one in AddMissedRepeat, and every later step, RepeatIndex included, then uses the
        /// raised value.
        /// </summary>
        private Native.ExclusiveNativeSnapshotBuffer ProcessStripedBitmapRingBufferSnapshot
        (int repeatCounterTotal,
         long processedLines,
         long nextLine,
         nqBlobFilter blobFilters)
        {
            // Read before registration so that CameraSignalLineBeforeInspection reflects the
            // camera state at the moment the call starts.
            var cameraInfo = m_cameraInfoService.LastCameraStripe;

            // Gathers service state into one settings object, so all steps of this repeat see the
            // same values. The typed sections are later read through its indexer.
            var repeatSettings = new RepeatSettings
            {
                InspectionEnabled   = m_InspectionService.InspectionEnabled,
                ReferenceImageInfo  = m_ReferenceImageService.ReferenceImageInfo,
                RollTicket          = m_OrderService.CurrentRollTicket,
                Lanes               = m_RepeatReferenceHandling.MinMaxImageLanes,
                WebLanes            = m_RepeatReferenceHandling.MinMaxImagesWebLanes,
                DisabledLanesMask   = m_RepeatReferenceHandling.DisabledLanesMask
            };

            var imageSettings = repeatSettings[SettingsType.ImageAcquisitionSettings] as IImageAcquisitionSettings;
            Debug.Assert(imageSettings != null);

            // Takes LiveSnapshotHeight lines starting at nextLine. Because the snapshot is
            // circular, it can wrap past the end of the ring buffer.
            var snapshot = tsMemory.Instance.StripedBitmapRingBuffer.CreateCircularSnapShot(nextLine, imageSettings.LiveSnapshotHeight);

            // Cleared on every processed snapshot. ActivateInspection reads this value when it
            // shows the defect queue.
            tsProductionData.Instance.MachineStopped = false;


            // Registration can move processedLines. It also reports a flash-off and decides
            // whether the repeat is processible and viewable.
            m_RepeatRegistration.RegisterRepeat(ref processedLines, repeatCounterTotal, snapshot, repeatSettings,
                out var flashOffDetected, out var repeatIsProcessible, out var repeatIsViewable);

            // A vertical offset above half the snapshot rows is taken to mean that one repeat was
            // skipped. For example, with RowsInUse 2000 and RegY 1200, 1200 > 1000 counts a missed
            // repeat, unless the state machine waits for a resync. cnt keeps the old counter so
            // the diagnostic can show old and new.
            if (m_RepeatRegistration.Registration.RegY > snapshot.RowsInUse * 0.5)
            {
                if (!m_PharmaStateMachine.WaitingForReSync)
                {
                    var cnt = repeatCounterTotal;

                    log.Warn("Registration probably skipped one repeat");

                    AddMissedRepeat(repeatSettings, ref repeatCounterTotal);
                    CrashDiagnostic.Add("MissedRepeat", $"RepeatCounterTotal: {cnt} => {repeatCounterTotal}");
                }
            }

            // Film recording sees the snapshot before the camera repeat Y shift below is applied.
            RecordFilm(snapshot);

            // Shifting the snapshot and advancing processedLines by the same CameraRepeatY keeps
            // the line numbers matched to the shifted content. The stripe infos are then queried
            // for this shifted range.
            if (m_ReferenceImageService.CameraRepeatY != 0)
            {
                snapshot.Shift(m_ReferenceImageService.CameraRepeatY);
                processedLines += m_ReferenceImageService.CameraRepeatY;
            }

            var stripeInfos = m_cameraInfoService.GetStripeInfos(processedLines, snapshot.RowsInUse);

            // Reference handling can move processedLines again and can clear repeatIsProcessible.
            // newReferenceRepeat is used at the end of this method to decide on a second reference
            // grab.
            m_RepeatReferenceHandling.HandleReference
            (
                repeatCounterTotal,
                ref processedLines,
                snapshot,
                repeatSettings,
                ref repeatIsProcessible,
                out IReferenceRepeatInfo newReferenceRepeat,
                stripeInfos
            );

            bool machineStopped = m_machineStopPending;

            if (stripeInfos.Length > 0)
            {
                double notInspectableRepeats;
                EvaluateStripeInfos(repeatSettings, repeatCounterTotal, stripeInfos, out var stopInStripes, out notInspectableRepeats);
                machineStopped = machineStopped || stopInStripes;

                // A value above 1 means camera emergency errors lost more material than one
                // repeat. The InspectionActive output is then switched off unless it should stay
                // active for unprocessible repeats, and AddMissedRepeats counts the gap.
                if (notInspectableRepeats > 1)
                {
                    var ioSettings = repeatSettings[SettingsType.IOControlSettings] as IIOControlSettings;
                    Debug.Assert(ioSettings != null);
                    if (!ioSettings.InspectionActiveIfNotProcessible)
                    {
                        HandleInspectionOnOff(false);
                    }
                    AddMissedRepeats(notInspectableRepeats);
                }

                // Each returned stripe info, whatever its type, is stored as a StripeEvent
                // bookmark at the current repeat index.
                foreach (var stripeInfo in stripeInfos)
                {
                    var customBookmark = CustomizableBookmarkFactory.Create(
                        CustomizableBookmarkType.StripeEvent,
                        repeatCounterTotal) as BookmarkStripeEvent;

                    Debug.Assert(customBookmark != null);

                    customBookmark.EventData = stripeInfo;
                    m_DefectFileService.AddBookmark(customBookmark);
                }
            }

            // VerifyMachineStop can clear repeatIsProcessible and can end a pending stop. Its
            // result for machineStopped is stored back for the next call.
            repeatIsProcessible = VerifyMachineStop(repeatSettings, repeatCounterTotal, repeatIsProcessible, stripeInfos, ref machineStopped);
            m_machineStopPending = machineStopped;

            var regSettings = repeatSettings[SettingsType.RegistrationSettings] as IRegistrationSettings;
            Debug.Assert(regSettings != null);

            // FineRegistrationBad is true only when fine tuning is enabled and the current
            // precision is at or below the threshold. FlashOffLine is processedLines when a
            // flash-off was detected, and Int64.MaxValue otherwise.
            IRegisteredRepeat registeredRepeat = new SnapshotRegisteredRepeat
            {
                RepeatIndex                      = repeatCounterTotal,
                Line                             = processedLines,
                SignalLine                       = m_cameraInfoService.QuerySignalLine(processedLines),
                CameraSignalLineBeforeInspection = cameraInfo.SignalLine,
                IsProcessible                    = repeatIsProcessible,
                IsViewable                       = repeatIsViewable,
                RegistrationInfo                 = m_RepeatRegistration.Registration,
                Precision                        = m_RepeatRegistration.CurrentFineRegistrationPrecision,
                XRegistered                      = !regSettings.DisableXSynchronisation,
                YRegistered                      = !regSettings.DisableYSynchronisation,
                FineRegistered                   = regSettings.EnableRegistrationFineTuning,
                FineRegistrationBad              = regSettings.EnableRegistrationFineTuning && m_RepeatRegistration.CurrentFineRegistrationPrecision <= RepeatRegistration.FINE_REGISTRATION_PRECISION_THRESHOLD,
                Snapshot                         = snapshot,
                FeatureMap                       = tsMemory.Instance.FeatureMapByte,
                ReferenceImage                   = m_ReferenceImageService.ReferenceImage,
                PreviousTopLine                  = m_RepeatRegistration.PreviousTopLine,
                PreviousRegistration             = m_RepeatRegistration.PreviousGoodRegistration,
                StripeInfos                      = stripeInfos,
                FlashOffLine                     = flashOffDetected ? processedLines : Int64.MaxValue,
                RepeatSettings                   = repeatSettings
            };

            var ioSettingz = repeatSettings[SettingsType.IOControlSettings] as IIOControlSettings;
            Debug.Assert(ioSettingz != null);
            // The output is on only when inspection is enabled and the repeat is processible, or
            // when the setting keeps it active for unprocessible repeats. This call can override
            // the switch-off made above.
            HandleInspectionOnOff(repeatSettings.InspectionEnabled &&
                                  (ioSettingz.InspectionActiveIfNotProcessible || registeredRepeat.IsProcessible));

            // Test defects are written into the snapshot before the repeat is announced and
            // inspected, so the inspection sees them.
            HandleAddDefectCommand(registeredRepeat);

            m_InspectionService.FireRepeatRegistered(registeredRepeat);

            // The measurement brackets only InspectRepeat, so the roll map and the live window are
            // not included in this timing.
            m_OverallInspectionProcessing.StartMeasure();

            var inspectionResult = m_RepeatInspection.InspectRepeat(registeredRepeat, blobFilters);

            m_OverallInspectionProcessing.StopMeasure();

            // The roll map is appended only when the state machine is not waiting for a resync,
            // the roll map is dynamic and a defect file is open. It receives the current count of
            // not-inspected repeats.
            if (!m_PharmaStateMachine.WaitingForReSync)
            {
                if (IsDynamicRollMap)
                {
                    if (m_DefectFileService.IsFileOpen)
                    {
                        m_RollmapWriter.AppendRollMap(registeredRepeat, inspectionResult, m_RollCounter.NotInspectedRepeats);
                    }
                }
            }

            m_StrobeProcessing.StartMeasure();

            var updateInfo = new LiveWindowUpdateInfo(registeredRepeat, inspectionResult, blobFilters,
                m_StatisticsService.SystemOverloaded);

            m_StrobeWindowUpdater.UpdateLiveImage(updateInfo);

            m_StrobeProcessing.StopMeasure();

            // When a new reference repeat came out of this call and a second grab is still needed,
            // the flag is consumed and a new reference take is requested.
            if (!newReferenceRepeat.IsEmpty && m_ReferenceImageService.NeedsSecondGrab)
            {
                m_ReferenceImageService.NeedsSecondGrab   = false;
                m_ReferenceImageService.TakeNewReference = true;
            }
            return snapshot;
        }

        /// <summary>
        /// For each queued test defect, on processible repeats only, zeroes a rectangle centred in
        /// lane d.Lane and image d.Image when (RepeatIndex + Offset) % Mod == 0, so Mod must be
        /// nonzero. Width is capped by the lane width and height by the image height. Example:
        /// LeftCam 100, WidthCam 200, d.Width 50 gives x 200 and columns 175 to 225. Snapshot
        /// height 3000 with 3 images per lane gives imageHeight 1000, so d.Image 1 and d.Height 40
        /// give y 1500 and rows 1480 to 1520.
        /// </summary>
        unsafe private void HandleAddDefectCommand(IRegisteredRepeat repeat)
        {
            if (repeat.IsProcessible && !AddDefectCommand.Defects.IsEmpty)
            {
                foreach (var d in AddDefectCommand.Defects.GetDefects())
                {
                    if ((repeat.RepeatIndex + d.Offset) % d.Mod == 0)
                    {
                        var lane = repeat.RepeatSettings.Lanes.GetIndexLane(d.Lane);
                        if (lane != null)
                        {
                            var width = Math.Min(lane.WidthCam, d.Width);
                            var imageHeight = repeat.Snapshot.Height / m_RollSettings.ImagesPerLane;
                            var height = Math.Min(imageHeight, d.Height);
                            var x = lane.LeftCam + lane.WidthCam / 2;
                            var y = imageHeight * d.Image + imageHeight / 2;
                            var rect = new Rectangle(x - width / 2, y - height / 2, width, height);
                            // An empty or zero-area rectangle is skipped, for example when the
                            // lane or the requested size has zero width.
                            if (!rect.IsEmpty && !rect.IsAreaEmpty())
                            {
                                // The iterator is given the rectangle, the snapshot and the
                                // horizontal registration RegX. Every line it yields is
                                // overwritten with zero bytes over LineLength.
                                var iter = new RowIterator(rect, repeat.Snapshot, repeat.RegistrationInfo.RegX);
                                var lineLength = iter.LineLength;
                                while (iter.HasLine)
                                {
                                    for (int i = 0; i < lineLength; i++)
                                    {
                                        iter.Line[i] = (byte)0;
                                    }
                                    iter.NextLine();
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// While a stop is pending, the repeat stays unprocessible until ResumeAfterStart_repeats
        /// repeats have passed since machineStopRepeat. For example, with a stop at repeat 100 and
        /// a resume count of 5, repeats 100 to 104 are unprocessible, because 105 &gt; 104. At
        /// repeat 105 the stop flag is cleared and the incoming processible state passes through.
        /// Without a pending stop, any stripe info at all makes the repeat unprocessible.
        /// </summary>
        private bool VerifyMachineStop(IRepeatSettings repeatSettings, int repeatCounterTotal, bool repeatIsProcessible, StripeInfo[] stripeInfos,
            ref bool repeatContainsMachineStop)
        {
            if (repeatContainsMachineStop)
            {
                var settings = repeatSettings[SettingsType.PlacementSettings] as IPlacementSettings;
                Debug.Assert(settings != null);

                if (machineStopRepeat + settings.ResumeAfterStart_repeats > repeatCounterTotal)
                {
                    repeatIsProcessible = false;
                }
                else
                {
                    repeatContainsMachineStop = false;
                }
            }
            else
            {
                if (repeatIsProcessible && stripeInfos.Length > 0)
                {
                    repeatIsProcessible = false;
                }
            }

            return repeatIsProcessible;
        }

        /// <summary>
        /// Adds Ceiling(n) − 1 not-inspected repeats, because the current repeat is still handled
        /// normally. For example, 2.3 lost repeats gives a ceiling of 3, and the loop runs for cnt
        /// 3 and 2, adding two. Nothing is added when the min-max lanes are not yet known.
        /// </summary>
        private void AddMissedRepeats(double notInspectableRepeats)
        {
            var minMaxImageLanes = m_RepeatReferenceHandling.MinMaxImageLanes;
            if (minMaxImageLanes != null)
            {
                tsProductionData.Instance.InspectionHasRunOnLastRepeat = false;
                for (var cnt = (int)Math.Ceiling(notInspectableRepeats); cnt > 1; cnt--)
                {
                    m_RollCounter.AddNotInspectedRepeat(minMaxImageLanes);
                    m_DefectFileService.LivePositionIncrementToMaximum();
                }
            }
        }

        /// <summary>
        /// Counts exactly one skipped repeat, bookmarks it at the current index and then advances
        /// the caller's counter. When the min-max lanes are null, the counter is left unchanged,
        /// and so is everything else.
        /// </summary>
        private void AddMissedRepeat(RepeatSettings repeatSettings, ref int currentRepeat)
        {
            var minMaxImageLanes = m_RepeatReferenceHandling.MinMaxImageLanes;
            if (minMaxImageLanes != null)
            {
                var ioSettings = repeatSettings[SettingsType.IOControlSettings] as IIOControlSettings;
                Debug.Assert(ioSettings != null);

                if (!ioSettings.InspectionActiveIfNotProcessible)
                {
                    HandleInspectionOnOff(false);
                }

                m_RollCounter.AddNotInspectedRepeat(minMaxImageLanes);
                m_DefectFileService.LivePositionIncrementToMaximum();
                tsProductionData.Instance.InspectionHasRunOnLastRepeat = false;

                var missedBookmark = CustomizableBookmarkFactory.Create(CustomizableBookmarkType.MissedRepeat,
                    currentRepeat);
                m_DefectFileService.AddBookmark(missedBookmark);
                ++currentRepeat;
            }
        }

        /// <summary>
        /// Only stripe infos not yet marked Processed are evaluated. Each one is then marked, so
        /// one returned again is not counted twice.
        /// </summary>
        private void EvaluateStripeInfos(IRepeatSettings repeatSettings, int repeatCounterTotal, StripeInfo[] stripeInfos, out bool machineStopped, out double notInspectableRepeats)
        {
            machineStopped = false;
            notInspectableRepeats = 0;

            foreach (var stripeInfo in stripeInfos)
            {
                if (!stripeInfo.Processed)
                {
                    switch (stripeInfo.InfoType)
                    {
                        // Remembers the repeat at which the stop occurred. VerifyMachineStop
                        // counts the resume delay from this value.
                        case StripeInfoType.MachineStop:
                            machineStopped = true;
                            machineStopRepeat = repeatCounterTotal;
                            break;

                        case StripeInfoType.CameraEmergencyError:
                            var err = ((EmergencyError?) stripeInfo.Data).Value;
                            // Only GiantGrab and NoGrab errors reset the min-max averaging and
                            // count lost material. Other error types are just marked processed.
                            if (err.Type == EmergencyError.ErrorType.GiantGrab || err.Type == EmergencyError.ErrorType.NoGrab)
                            {
                                mAveragingMinMaxCreator.Reset(false);

                                var rollSettings = repeatSettings[SettingsType.RollSettings] as IRollSettings;
                                Debug.Assert(rollSettings != null);

                                // Converts lost metres to millimetres and divides by the repeat
                                // height. For example, 1.5 m lost with a 600 mm repeat gives 1500
                                // / 600 = 2.5 repeats, and these add up over all errors in this
                                // call.
                                var notInspectableCurrently = 1000 * err.LostMeters / rollSettings.PhysicalRepeatHeight_mm;
                                notInspectableRepeats += notInspectableCurrently;
                                m_OrderService.CurrentRollTicket.LostMeters += err.LostMeters;
                                emergencyErrorCount++;

                                log.Warn("Camera EmergencyError #{0} (Type {1}) at repeat {2} for {3}ms: lost: {4:0.00}m or {5} repeats",
                                    emergencyErrorCount, err.Type.ToString(), repeatCounterTotal, (int)err.Duration.TotalMilliseconds, err.LostMeters, (int)Math.Ceiling(notInspectableCurrently));
                            }
                            break;
                    }
                    stripeInfo.Processed = true;
                }
            }
        }

        /// <summary>
        /// While MakeFilm is set, each snapshot is passed to the film maker, and its return value
        /// decides whether recording continues. When the flag is off, Stop is called on every
        /// repeat.
        /// </summary>
        private static void RecordFilm(Native.ExclusiveNativeSnapshotBuffer stripedBitmapRingBufferSnapshot)
        {
            if (tsProductionData.Instance.MakeFilm)
            {
                var filmMaker = FilmMaker.Instance;
                tsProductionData.Instance.MakeFilm = filmMaker.Record(tsMemory.Instance.StripedBitmapRingBuffer,
                    stripedBitmapRingBufferSnapshot);
            }
            else
            {
                FilmMaker.Instance.Stop();
            }
        }

        /// <summary>
        /// With subsampling enabled, the destination is filled by nearest-neighbour upsampling
        /// using the horizontal and vertical factors, and a debug image is saved. Otherwise the
        /// lines are copied starting at yOffset.
        /// </summary>
        private void CopyBuffer(Native.ExclusiveNativeBuffer source, Native.ExclusiveNativeBuffer dest, long yOffset)
        {
            if (m_InspectionSettings.SubsamplingIsEnabled)
            {
                dest.UpsampleNN(source,
                    yOffset,
                    m_InspectionSettings.SubsamplingHorizontal,
                    m_InspectionSettings.SubsamplingVertical);

                tsProductionData.Instance.ZoneProcessing.DebugSaveImageFromCompressedBuffer(
                    dest, "UpdateLiveWindow_displayBuffer_After_upsampling.bmp", true);
            }
            else
            {
                dest.CopyLines(source, yOffset);
            }
        }

        /// <summary>
        /// Queues a signal of the given type for the repeat's index and images per lane, with every
        /// event mask bit set.
        /// </summary>
        private void AddSignal(IRegisteredRepeat registeredRepeat, SignalTypes type)
        {
            var signal = m_SignalQueue.CreateSignal(registeredRepeat.RepeatIndex,
                           m_RollSettings.ImagesPerLane, type);
            signal.EventMask = 0xFFFFFFFF;
            m_SignalQueue.Add(signal);
        }

        /// <summary>
        /// Does nothing when there is no camera thread object, or when inspection is disabled while
        /// IO is manually activated, since &amp;&amp; binds tighter than ||. It also does nothing
        /// when the InspectionActive pin is occupied. With output signals disabled, the pin is
        /// reset whatever state was requested.
        /// </summary>
        private void HandleInspectionOnOff(bool inspectionEnabled)
        {
            if (mEyeThreadClassObject == null ||
               m_InspectionService.InspectionEnabled == false && m_IOControlSettings.IOManuallyActivated)
            {
                return;
            }

            if (!m_IOControlSettings.InspectionActiveOccupied)
            {
                if (m_IOControlSettings.OutputSignalsEnabled)
                {
                    m_IOControlService.SetIO(IOPins.InspectionActive, inspectionEnabled, true);
                }
                else
                {
                    m_IOControlService.ResetIO(IOPins.InspectionActive, true);
                }
            }
        }

        /// <summary>
        /// Ignores tasks without a repeat, as well as Good actions while the pharma freeze is on. A
        /// failed Teach shows a popup and is logged, but the defect image is still shown
        /// afterwards.
        /// </summary>
        internal void HandleDefectQueueImage(SpecialFromDefectQueueTask t)
        {
            var repeat = t.RegisteredRepeat;
            var res = t.InspectionResult;

            // Pharma: Skip update after 'Good' button press
            if (repeat == null || t.Action == DefectSelectionAction.Good && m_GlowManager.PharmaFreeze)
            {
                return;
            }

            if (t.Action == DefectSelectionAction.Teach)
            {
                var blobData = res.BlobData;

                try
                {
                    OnTeachDefectEntry(blobData.GetDefectivePixels(), repeat.RepeatIndex);
                }
                catch (Exception ex)
                {
                    m_StatusMessageService.PopupMessage("Teaching was not successful. Please try again.", null, null, null,
                        MessageButtons.All, InteractionWindowStatus.Smart, null, false);

                    log.Info(ex, "Teaching was not successful.");
                }
            }

            // The repeat's roll ticket is cast to RollTicket to reach RepeatConfig. The masks and
            // areas come from the task's inspection result.
            var wasteInfo = new WasteInfo
            {
                DisabledLanesMask = repeat.RepeatSettings.DisabledLanesMask,
                WasteMask = t.InspectionResult.WasteMask,
                DefectAreas = t.InspectionResult.TypedDefectAreas,
                RepeatConfig = (repeat.RepeatSettings.RollTicket as RollTicket).RepeatConfig,
                BoundingBox = t.InspectionResult.DefectBoundingBox,
                RepeatIndex = repeat.RepeatIndex
            };

            m_StrobeWindowUpdater.ShowDefectQueueImage(res, wasteInfo, t.Action);
        }

        /// <summary>
        /// Builds the waste overlay data entirely from the task, with no repeat state, and shows
        /// the stored defect, mask and reference images.
        /// </summary>
        internal void ShowRollmapDefectImage(ShowDefectImageTask task)
        {
            var defImage = task.DefectImages.DefectImage;
            var defectMaskImage = task.DefectImages.DefectMaskImage;

            var reference = task.DefectImages.ReferenceImage;

            var wasteInfo = new WasteInfo
            {
                WasteMask = task.WasteMask,
                DisabledLanesMask = task.DisabledLanesMask,
                RepeatConfig = task.RepeatConfig,
                DefectAreas = task.DefectRects,
                BoundingBox = task.DefectBoundingBox,
                RepeatIndex = task.Repeat
            };

            m_StrobeWindowUpdater.ShowRollmapImage(defImage, defectMaskImage, reference, wasteInfo);
        }

        /// <summary>
        /// Runs synchronously on the UI thread through Invoke. Any exception is swallowed, so a
        /// call during shutdown does nothing.
        /// </summary>
        internal void EnableControls()
        {
            try
            {
                Invoke(new System.Action(() =>
                {
                    this._inv_SetControlPanelEnabledState(true);
                    this.button_Inspection.Enabled = CurrentInspectionEnabledStatus;
                }));
            }
            catch { /* can happen when shutting down */ }
        }

        /// <summary>
        /// The inspection button is always disabled, but the control panel only when automatic
        /// matrix detection is enabled. Exceptions are swallowed as in EnableControls.
        /// </summary>
        internal void DisableControls()
        {
            try
            {
                Invoke(new System.Action(() =>
                {
                    this.button_Inspection.Enabled = false;
                    if (nqZoneProcessing.AutoMatrixDetectionEnabled)
                    {
                        this._inv_SetControlPanelEnabledState(false);
                    }
                }));
            }
            catch { /* can happen when shutting down */ }
        }

        /// <summary>
        /// Re-enters itself on the UI thread when called from another thread. Setting
        /// m_suppressRefreshReference keeps RefreshReferenceImageInTubeScanMain from drawing until
        /// ShowNewReference clears it.
        /// </summary>
        internal void DiscardReferenceImage(bool takeNewReference = false)
        {
            if (InvokeRequired)
            {
                Invoke(new System.Action(() =>
                {
                    DiscardReferenceImage(takeNewReference);
                }));
                return;
            }

            m_suppressRefreshReference = true;

            m_DefectViewSettings.ForegroundOverlay = ForegroundOverlay.None;
            m_DefectViewSettings.BackgroundOverlay = BackgroundOverlay.None;

            // With the PDF comparison licence, inspection is switched off and its button disabled
            // when comparison opens automatically or inspection needs a comparison.
            if ((Services[ServiceType.LicenseService] as ILicenseService).IsLicenseFeatureEnabled(Licenses.PdfComparison))
            {
                if (PdfComparisonSettings.OpenComparisonAutomatically || !PdfComparisonSettings.InspectionWithoutComparison)
                {
                    DeactivateInspection(true);
                }
            }

            // The reference repeat is kept when a new reference is to be taken, and reset
            // otherwise.
            if (!takeNewReference)
            {
                m_ReferenceImageService.ResetReferenceRepeat();
            }

            tsMemory.Instance.ResetShadowBuffers();

            // Accumulated values are only reset while inspection is off.
            if (!m_InspectionService.InspectionEnabled)
            {
                m_RepeatInspection.ResetAccumulatedValues();
            }

            HandleBackgroundImage();
            nqShapeManager1.DeleteAllShapePanels();
            panel_HistogramZone.Visible        = false;
            panel_RegistrationSampleZone.Visible = false;

            SystemProvider.Instance.RaiseDiscardReferenceImageSequenceEvent();

            // Requesting a new reference replaces the step of resetting the fine precision values
            // to -1.
            if (takeNewReference)
            {
                RequestReferenceImage();
            }
            else
            {
                m_RepeatRegistration.LastFineRegistrationPrecision = -1;
                m_RepeatRegistration.CurrentFineRegistrationPrecision = -1;
            }
        }

        /// <summary>
        /// Invalidates the min-max images before marking inspection enabled. The InspectionActive
        /// output is set here only when it should stay active for unprocessible repeats; otherwise
        /// the per-repeat logic drives it. keepWindowState skips restoring the roll map window and
        /// showing the defect queue.
        /// </summary>
        public void ActivateInspection(bool keepWindowState = false)
        {
            CrashDiagnostic.Add(nameof(ActivateInspection));

            m_InspectionService.InvalidateMinMaxImages();
            button_Inspection.Image = Resources.button_label_on;
            m_InspectionService.InspectionEnabledState = true;

            if (m_IOControlSettings.InspectionActiveIfNotProcessible)
            {
                HandleInspectionOnOff(true);
            }

            // Only disable all this stuff when inspection was 'officially' activated
            panel_RepeatZone.Enabled = m_UISettings.AllowReferenceMoveDuringInspection;
            panel_RegistrationSampleZone.Enabled = m_UISettings.AllowReferenceMoveDuringInspection;
            LaneControlsSetEnabledState(false);

            if (!keepWindowState)
            {
                // The roll map window is restored asynchronously on its own dispatcher, unless the
                // NoAutoHide argument is set.
                if (IsDynamicRollMap && dynamicRollMapWindow != null &&
                    !CommandLineParser.Arguments.Instance["NoAutoHide"].IsSet)
                {
                    dynamicRollMapWindow.Window.Dispatcher.InvokeAsync(() =>
                    {
                        dynamicRollMapWindow.Window.VisualRestore();
                    });
                }
                m_DefectQueueService.Show(tsProductionData.Instance.MachineStopped, true);
            }

            m_featureControl.OnActivateInspection(this, RefreshMeasurementData, keepWindowState);
        }

        /// <summary>
        /// Runs on the UI thread. The previous enabled state is read before it is switched off,
        /// because only a real change from on to off sends the queue-cleared signal.
        /// </summary>
        public void DeactivateInspection(bool disableInspectionButton = false)
        {
            if (InvokeRequired)
            {
                Invoke(new System.Action(() =>
                {
                    DeactivateInspection(disableInspectionButton);
                }));
                return;
            }

            CrashDiagnostic.Add(nameof(DeactivateInspection));

            try
            {
                var activeState = m_InspectionService.InspectionEnabled;

                m_featureControl.OnDeactivateInspection();

                // The button is disabled on request, or when neither the Automatic nor the Manual
                // licence is enabled.
                if (disableInspectionButton ||
                    !s_licenseService.IsLicenseFeatureEnabled(Licenses.Automatic) &&
                    !s_licenseService.IsLicenseFeatureEnabled(Licenses.Manual))
                {
                    button_Inspection.Enabled = false;
                }

                button_Inspection.Image = Resources.button_label_off;
                m_InspectionService.InspectionEnabledState = false;
                HandleInspectionOnOff(false);
                ClearDefectAndRewinderControlQueuesAndInformI2C(activeState);
                panel_RepeatZone.Enabled = true;
                panel_RegistrationSampleZone.Enabled = true;

                LaneControlsSetEnabledState(m_ReferenceImageService.ReferenceImagePresent);
                SequentialTasks.ConcurrentTasks.Add(new SpecialShowLastDefaultLiveViewTask());
            }
            catch (Exception ex)
            {
                // Without a camera thread object, the error is logged as a warning and swallowed.
                // With one, it is logged as an error and rethrown.
                log.Log(mEyeThreadClassObject == null ? NLog.LogLevel.Warn : NLog.LogLevel.Error, ex, "Error deactivating Exception.");

                if (mEyeThreadClassObject != null)
                    throw;
            }
        }

        private void ClearDefectAndSignalQueues()
        {
            m_DefectQueueService?.ResetQueue();
            this._inv_HideDefectQueue();
        }

        /// <summary>
        /// The queues are always cleared, but IO pins and signals are only touched when a camera
        /// thread object exists. The reset signal goes out only when sendSignal is true and
        /// QueueClearedSignal is enabled.
        /// </summary>
        private void ClearDefectAndRewinderControlQueuesAndInformI2C(bool sendSignal)
        {
            ClearDefectAndSignalQueues();
            if (mEyeThreadClassObject != null) // only clear in presence of camera, otherwise I2C communication crashes
            {
                m_IOControlService.ResetIO(IOPins.DefectSequence, false);

                if (sendSignal && m_IOControlSettings.QueueClearedSignal)
                {
                    m_IOControlService.SetIO(IOPins.ClearDefectQueueResetSequence, false);
                    var sig = m_SignalQueue.CreateImmediateSignal(SignalTypes.RequestInspectionSequenceReset);
                    sig.EventMask = 0xFFFFFFFF;
                    m_SignalQueue.Add(sig);
                }

                m_IOControlService.Refresh(false);
            }
        }

        /// <summary>
        /// The log is flushed first, so messages are written before the threads stop. Then the
        /// camera, data processing and roll map window are shut down in that order.
        /// </summary>
        private void TerminateSystemThreads()
        {
            log.Info("All threads will be now terminated.");

            NLog.LogManager.Flush();

            StopCameraThread(true);
            DataProcessing.StopDataProcessingThread();
            CloseDynamicRollMapWindowAndData();

            log.Info("All threads are successfully terminated.");
        }

        /// <summary>
        /// Places the live image at the registration sample zone shifted by aShiftX and returns the
        /// score from Registration. The relative offsets are returned through aRelX and aRelY.
        /// </summary>
        private double fastNCCRegistration(Native.ExclusiveNativeSnapshotBuffer aBuffer, bool aDisableXSynchronisation, bool aDisableYSynchronisation, int aShiftX, out int aRelX, out int aRelY)
        {
            fastNcc64x64.SetupLiveImage(aBuffer, m_RegistrationSettings.RegistrationSampleZoneX + aShiftX, m_RegistrationSettings.RegistrationSampleZoneY);

            return fastNcc64x64.Registration(aDisableXSynchronisation, aDisableYSynchronisation,
                                                0, out aRelX, out aRelY);
        }

        /// <summary>
        /// Any refresh error is rethrown wrapped with a message. The attribute lets this catch
        /// corrupted-state exceptions on .NET Framework. While the suppress flag is still set, the
        /// refresh takes its empty-reference branch; the flag is then cleared and the layout is
        /// rerun.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void ShowNewReference()
        {
            try
            {
                RefreshReferenceImageInTubeScanMain();
            }
            catch (Exception ex)
            {
                throw new Exception("Couldn't refresh reference image", ex);
            }

            AdjustRepeatZone();
            button_Inspection.Enabled = CurrentInspectionEnabledStatus;

            if (m_suppressRefreshReference)
            {
                m_suppressRefreshReference = false;
                TubeScanMain_Layout(this,null);
            }
        }


        #region Auxiliary method
        /// <summary>
        /// Restore defauld state of UI
        /// </summary>
        private void HandleBackgroundImage()
        {
            // Passing null through the ReferenceImage setter skips cropping. The panel and the
            // picture box then get the full height between the repeat zone top and bottom.
            this.ReferenceImage = null;

            panel_RepeatZone.Top = RepeatZoneTop;

            pictureBox_ReferenceImage.Top = 0;
            pictureBox_ReferenceImage.Height = panel_RepeatZone.Height = RepeatZoneBottom - RepeatZoneTop;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Crops the image to the used stripe width and converts it to 32bpp ARGB. For a rotated
        /// view, it clones again and rotates that copy by 180 degrees. Null clears the picture, and
        /// the picture, overlay and panel are always invalidated.
        /// </summary>
        private Bitmap ReferenceImage
        {
            set
            {
                if (value != null)
                {
                    value = value.Clone(new Rectangle(0, 0, m_ScanModeInspectionSettings.StripeWidthTotalNumberOfUsedPixels, value.Height), PixelFormat.Format32bppArgb);

                    if (m_WebViewingSetting.RotateLiveImage)
                    {
                        value = (Bitmap)value.Clone();
                        value.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    }
                }
                pictureBox_ReferenceImage.Image = value;
                pictureBox_ReferenceImage.Invalidate();
                pictureBox_ReferenceImageOverlay.Invalidate();
                panel_RepeatZone.Invalidate();
            }
        }
        #endregion

        /// <summary>
        /// Draws only when a reference exists and refresh is not suppressed; otherwise the default
        /// background is restored.
        /// </summary>
        public void RefreshReferenceImageInTubeScanMain()
        {
            var refInfo = m_ReferenceImageService.ReferenceImageInfo;

            if (!refInfo.IsEmpty && !m_suppressRefreshReference)
            {
                // The display height is twice the reference rows times the window scale, for
                // example 2 × 500 × 0.8 = 800. A squeezed reference instead uses twice the control
                // window height.
                int referenceImageHeight = 2 * refInfo.RowsInUse;
                if (m_UserControlScaleService.ReferenceSqueezed)
                {
                    // On non PDF mode the height will be different than the image height
                    // but not on PDF mode we want them to be the same
                    pictureBox_ReferenceImage.Height = 2 * m_UserControlScaleService.UserControlWindowHeight;
                }
                else
                {
                    pictureBox_ReferenceImage.Height = (int)(referenceImageHeight * m_UserControlScaleService.UserControlWindowScaleHeight);
                }

                pictureBox_ReferenceImage.SizeMode = PictureBoxSizeMode.StretchImage;

                var referenceImageToBitmap = refInfo.CurrentSelection.ToBitmap(refInfo.ColumnsInUse, refInfo.RowsInUse, false);

                if (m_WebViewingSetting.RotateLiveImage)
                {
                    referenceImageToBitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                }

                // The visual settings window is created before it receives the bitmap. The feature
                // control gets the same bitmap, rotated when needed.
                CreateVisualSettingsWindow(false);
                visualSettingsWindow.UpdateReferenceImage(referenceImageToBitmap);

                m_featureControl.OnNewReferenceImage(referenceImageToBitmap);

                pictureBox_ReferenceImageOverlay.Image = null;
                // The overlay image is cleared first, and measurement data is redrawn only when
                // distance monitoring is enabled.
                if (DistanceMonitoring.Instance.Enabled)
                {
                    RefreshMeasurementData();
                }

                UpdateReferenceImage(refInfo);
                UpdateReferenceImageControls();
            }
            else
            {
                HandleBackgroundImage();
                pictureBox_ReferenceImage.Invalidate();
            }
        }
    }
}

/*
 * Handles the main window's operator dialogs and buttons: the settings code prompt, reference
 * image requests, lane count changes, repeat length entry, and the count, overflow and report
 * windows. The centre is RepeatCountResetEventHandler, reached from the count windows, the roll
 * map's null reset, new lane counts and QLink production state changes. It pauses normal data
 * processing and closes the current roll's roll map data. It then finishes the roll in QLink, may
 * create a PDF report, generates a new roll ticket and reopens roll map data for it. Most handlers
 * must run on the UI thread, and methods that can be called from other threads first marshal
 * themselves there with Invoke.
 */
using AuxiliaryFunctions;
using JalbeNix.CameraLogic;
using JalbeNix.InspectionFeatureLogic;
using Brilato.Licensing;
using JalbeNix.Lanes;
using JalbeNix.ServiceRegistry;
using JalbeNix.WaitScreen;
using Brilato.Core;
using Brilato.Core.Services.QLinkConnect;
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using AuxiliaryFunctions.CommandLineParser;
using AuxiliaryFunctions.Convert;
using TubeHardware;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Pattern;
using TubeContracts.QLink;
using TubeContracts.QLink.Production;
using TubeWpfControls.Utilities;
using TubeSystem.Objects;
using TubeSystem.Workflow;
using RollUserList = TubeSystem.Objects.Orders.RollUserList;
using JalbeNix.Serialization;
using JalbeNix.QLink;
using JalbeNix.RollMap;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Application = System.Windows.Forms.Application;
using Point = System.Drawing.Point;
using TubeContracts.MVVM;
using TubeContracts.Configuration;
using TubeSystem;
using static Brilato.Core.nqMessageBox;

namespace TubeScan
{
    #region partial class TubeScanMain

    public partial class TubeScanMain
    {
        #region Private and Protected Methods

        /// <summary>
        /// Passes the editor a size and position that follow the same movable-window rule as the
        /// main window.
        /// </summary>
        private void OpenNumberRecognitionEditorRequested()
        {
            ServiceAccess.NumberRecognitionService.OpenEditor(GetDesiredSize(), GetWindowPosition());
        }
        /// <summary>
        /// When the main window is movable, dialogs open at its current top-left corner; otherwise
        /// they open at the primary monitor's origin.
        /// </summary>
        private Point GetWindowPosition()
        {
            return m_UISettings.MovableMainWindow ? Location : nqConst.PrimaryMonitorRectangle.Location;
        }

        /// <summary>
        /// Gives a fixed 1024x768 size for a movable main window, otherwise the full primary
        /// monitor size, so dialogs cover the same area as the main window.
        /// </summary>
        private Size GetDesiredSize()
        {
            return m_UISettings.MovableMainWindow ? new Size(1024, 768) : nqConst.PrimaryMonitorRectangle.Size;
        }

        /// <summary>
        /// Asks for the settings code only when one is configured and the settings window is not
        /// already visible. An empty or whitespace code, or an open window, lets the click through
        /// at once.
        /// </summary>
        private void butSetup_Click(object sender, EventArgs e)
        {
            bool codeMatches = string.IsNullOrWhiteSpace(m_UISettings.SettingsDlgCode) || (settingsWindow != null && settingsWindow.Visible);
            if (!codeMatches)
            {
                // A null result means the keyboard was cancelled; then neither the error message
                // nor the settings window appears.
                string enteredCode = nqTextKeyboard.GetStringFromTextKeyboard(caption: "Code");

                if (enteredCode != null)
                {
                    // Both sides are upper-cased, so the code is not case sensitive: "abc" matches
                    // a stored "ABC".
                    if (enteredCode.ToUpper() == m_UISettings.SettingsDlgCode.ToUpper())
                    {
                        codeMatches = true;
                    }
                    else
                    {
                        nqMessageBox.Show(TubeResources.UserMessages.INCORRECT_CODE_ACCESS_DENIED, nqMessageBoxButton.OK, true);
                    }
                }
            }

            // Only show the settings dialog if the code matches even if we there is no code requirement (empty code) or the current window is already open.
            if (codeMatches)
            {
                ShowSettings();
            }
        }

        /// <summary>
        /// Reuses one settings window while it is alive and creates a new one once it has been
        /// disposed.
        /// </summary>
        internal void ShowSettings()
        {
            // Made anew once the last one was closed (closing disposes it).
            if (settingsWindow == null || settingsWindow.IsDisposed)
            {
                // Handlers are attached only when a window is created, so showing an existing
                // window again does not subscribe them twice.
                settingsWindow = new SettingsWindow();
                settingsWindow.FormClosed += OnSettingsWindowClosed;
                settingsWindow.VisibleChanged += OnSettingsVisibilityChanged;
            }
            settingsWindow.Show();
            // Dynamic windows are minimized before BringToFront so the settings window ends up on
            // top of everything else.
            MinimizeDynamicWindows();
            settingsWindow.BringToFront();
        }


        public void GrabNewReferenceImage()
        {
            // Discards the current reference with its argument set to true, which leads to a new
            // reference being taken.
            DiscardReferenceImage(true);
        }

        private void RequestReferenceImage()
        {
            // A new reference is requested only when the camera reported a successful
            // initialization.
            m_ReferenceImageService.TakeNewReference = Brilato.Core.tsProductionData.CameraInitializedOK;
            // The sequence flag also needs a traversing camera to be expected or the
            // TcGuiSimulation argument to be set. With the camera not initialized, both flags end
            // up false.
            Brilato.Core.tsTCProductionData.Instance.TakeNewReferenceImageSequence =
                m_ReferenceImageService.TakeNewReference &&
                (m_HardwareSettings.TraversingCameraExpected ||
                 CommandLineParser.Arguments.Instance["TcGuiSimulation"].IsSet);

            if (traversingCameraControlWindow != null)
            {
                // Makes an open traversing camera window redraw its sequence image right away
                // instead of keeping the old one.
                traversingCameraControlWindow.ForceSequenceImageUpdate();
            }
        }

        //Handling of the reference button and the rightclick for lane changing
        private void butReference_MouseUp(object sender, MouseEventArgs e)
        {
            // A right click opens the lane dialog only when auto matrix detection is enabled. Any
            // other button, or a right click with detection off, grabs a new reference image.
            if (e.Button.HasFlag(MouseButtons.Right) && m_AutoMatrixDetectionSettings.Enabled)
            {
                // The enhanced lane settings use the lane configuration view; the simple mode asks
                // for a plain lane count on the numeric keyboard.
                if ((ServiceExtensions.Settings[SettingsType.LaneDividerSettings] as ILaneDividerSettings).UseEnhancedLaneSettings)
                {
                    // The lane button stays disabled while the configuration view is open, so the
                    // view cannot be opened a second time from there.
                    butSetNoOfLanes.Enabled = false;
                    m_LaneConfigurationViewModel.Reload(true, false);
                    m_MVVMService.ShowView(m_LaneConfigurationViewModel);
                }
                else
                {
                    int? noOfLanes = nqNumKeyboard.GetIntFromNumericalKeyboard();
                    if (noOfLanes != null)
                    {
                        // Inspection is switched off before the lanes are rebuilt, so it never
                        // runs against a lane layout that is only half replaced.
                        DeactivateInspection();
                        CreateNewLanes(noOfLanes.Value);
                    }
                }
            }
            else
            {
                GrabNewReferenceImage();
            }
        }

        public void GrabNewReferenceImageSequence()
        {
            // The old sequence is discarded first, so the flag set below always asks for a
            // complete new sequence.
            m_RepeatReferenceHandling.DiscardReferenceImageSequence();

            var cameraIsInitialized = Brilato.Core.tsProductionData.CameraInitializedOK;
            // Uses the same conditions as RequestReferenceImage: an initialized camera and either
            // an expected traversing camera or the TcGuiSimulation argument.
            Brilato.Core.tsTCProductionData.Instance.TakeNewReferenceImageSequence =
                cameraIsInitialized &&
                (m_HardwareSettings.TraversingCameraExpected ||
                 CommandLineParser.Arguments.Instance["TcGuiSimulation"].IsSet);
        }

        // Lane buttons
        private void butSetNoOfLanes_Click(object sender, EventArgs e)
        {
            // Same branching as the right click on the reference button, but it passes the
            // opposite pair of flags to Reload.
            if ((ServiceExtensions.Settings[SettingsType.LaneDividerSettings] as ILaneDividerSettings).UseEnhancedLaneSettings)
            {
                butSetNoOfLanes.Enabled = false;
                m_LaneConfigurationViewModel.Reload(false, true);
                m_MVVMService.ShowView(m_LaneConfigurationViewModel);
            }
            else
            {
                int? noOfLanes = nqNumKeyboard.GetIntFromNumericalKeyboard();
                if (noOfLanes != null)
                {
                    DeactivateInspection();
                    CreateNewLanes(noOfLanes.Value);
                }
            }
        }

        //Called when a lane separator was changed
        private void OnLanesChanged(object sender, bool allChanged)
        {
            // Keeps the snapshot from before this change, so a finished drag can be compared with
            // the layout the operator started from.
            var snapshotServiceSpeedLaneSeparators = m_SnapshotLaneService.SnapshotWebLanes;

            // While a separator is being dragged, only the dividers are redrawn. Snapshots,
            // reference lane reinit and result updates wait until the drag ends.
            if (!IsLaneMoving)
            {
                m_SnapshotLaneService.TakeLaneSnapshot();

                // With no earlier snapshot, the fresh one is used as the baseline, so the
                // comparisons below compare the snapshot with itself.
                if (snapshotServiceSpeedLaneSeparators == null)
                {
                    snapshotServiceSpeedLaneSeparators = m_SnapshotLaneService.SnapshotWebLanes;
                }
                if (!m_InspectionService.InspectionEnabled)
                {
                    // Reference lanes are rebuilt only while inspection is off, so a running
                    // inspection keeps the lanes it started with.
                    m_RepeatReferenceHandling.ReInitReferenceLanes();
                }
            }

            RefreshLaneDividers();

            // If the mouse button was released then check if a lane was modified and some action on the current Inspection results is necessary
            if (!IsLaneMoving)
            {
                // The three comparisons are all made against the same baseline before the result
                // handling runs.
                var inspectionWebLanesBoundariesChanged = m_SnapshotLaneService.SnapshotWebLanes.InspectionBoundariesChanged(snapshotServiceSpeedLaneSeparators);
                var inspectionMoved = m_SnapshotLaneService.SnapshotWebLanes.InspectionMoved(snapshotServiceSpeedLaneSeparators);
                var inspectionMovedTogether = m_SnapshotLaneService.SnapshotWebLanes.InspectionMovedTogether(snapshotServiceSpeedLaneSeparators);

                AfterLaneSeparatorChanged(inspectionWebLanesBoundariesChanged, inspectionMoved, inspectionMovedTogether);

                // The finalized event is raised only after the result handling, so its listeners
                // see the refreshed reference view.
                m_LaneService.FireLanesChangeFinalized();
            }
        }

        public void AfterLaneSeparatorChanged(bool boundariesChanged = false, bool anyLaneMoved = false, bool movedTogether = false)
        {
            // Without a reference image there is nothing to redraw, and the flags are not used.
            if (m_ReferenceImageService.ReferenceImagePresent)
            {
                // Lanecounters Buttons
                panel_LaneButtonsExtended.Refresh();

                RefreshReferenceImageInTubeScanMain();

                // Invalidates the min/max images, which were built for the old lane boundaries.
                m_InspectionService.InvalidateMinMaxImages();
            }
        }


        /// <summary>
        /// Clamps the requested count to 1..MaxNumberOfLanes; for example, 0 becomes 1, and 12 with
        /// a maximum of 8 becomes 8.
        /// </summary>
        private void CreateNewLanes(int numberOfLanes, bool resetRoll = true)
        {
            if (numberOfLanes < 1)
            {
                numberOfLanes = 1;
            }

            if (numberOfLanes > m_LaneDividerSettings.MaxNumberOfLanes)
            {
                numberOfLanes = m_LaneDividerSettings.MaxNumberOfLanes;
            }

            // The roll is reset only when the clamped count differs from the current one; asking
            // for 4 lanes while 4 are set leaves the roll counters untouched.
            resetRoll = resetRoll && numberOfLanes != m_LaneService.LaneCount;
            m_LaneService.SetLanes(numberOfLanes);

            ShowNewReference();
            if (resetRoll)
            {
                // Runs a plain reset with no production state change and no confirmation prompt.
                RepeatCountResetEventHandler(false, false);
            }
        }


        // Shows Ctrl Repeatlength/ Number of Cylinders
        public void UpdateRepeatInfo()
        {
            // In cylinder mode the button shows the number of repeats on the cylinder rather than
            // a length.
            if (m_CylindersSettings.UseCylinder)
            {
                // Rounded to the nearest whole repeat: a 1000 mm cylinder with a 250 mm repeat
                // shows "4", and a 333 mm repeat shows "3".
                butSetRepeatLength.Text = Convert.ToString((int)Math.Round(m_CylindersSettings.RealLengthMM / m_RollSettings.PhysicalRepeatHeight_mm));
                lblRepeatLength.Text = TubeResources.UserMessages.REPEATS_ON_CYLINDER;
                butRepeatLengthUnitSelect.Visible = false;
            }
            else
            {
                lblRepeatLength.Text = TubeResources.UserMessages.REPEAT_LENGTH;
                butRepeatLengthUnitSelect.Visible = true;
                if (m_UserIOSettings.Metric)
                {
                    // Repeatheight in mm
                    butSetRepeatLength.Text = Convert.ToString(Math.Round(m_RollSettings.PhysicalRepeatHeight_mm, 1));
                }
                else
                {
                    // Repeatheight in inchs
                    double inch = Length.From_mm_To_inch(m_RollSettings.PhysicalRepeatHeight_mm);
                    // Inch values keep two decimals, while millimetre values above keep one.
                    butSetRepeatLength.Text = Convert.ToString(Math.Round(inch, 2));
                }
            }
        }

        //repeat Length button
        private void butSetRepeatLength_Click(object sender, EventArgs e)
        {
            // Without a cylinder the operator types a length; with one, the operator types a
            // repeat count and the length is derived from it.
            if (!m_CylindersSettings.UseCylinder)
            {
                ChangeRepeatLengthByEnteringMillimeters();
                if (m_HardwareSettings.TraversingCameraExpected)
                {
                    // Converts the current repeat height into traversing camera encoder steps; for
                    // example, 400 mm at 0.05 mm per step gives 8000. This runs even when the
                    // entry was cancelled or rejected, so the controller then gets the unchanged
                    // height.
                    var actualCylindersHeight =
                        (int)Math.Round(m_RollSettings.PhysicalRepeatHeight_mm /
                                        m_HardwareSettings.TraversingCamera_EncoderResolution_mm);
                    SendCylinderHeightToController(actualCylindersHeight);
                }
            }
            else
            {
                ChangeRepeatLengthByEnteringNumberOfRepeats();
            }
            // Collects, waits for pending finalizers, then collects again, so objects released by
            // those finalizers are reclaimed in the same click.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
        }

        private void ChangeRepeatLengthByEnteringMillimeters()
        {
            // The keyboard is preset with the current height in the unit the operator sees,
            // written with the invariant culture so the decimal separator is a dot.
            double presetHeight = m_UserIOSettings.Metric
                ? m_RollSettings.PhysicalRepeatHeight_mm
                : Length.From_mm_To_inch(m_RollSettings.PhysicalRepeatHeight_mm);
            double? newCylinderHeightFromKeyboard =
                nqNumKeyboard.GetDoubleFromNumericalKeyboard(presetHeight.ToString("", CultureInfo.InvariantCulture));

            if (newCylinderHeightFromKeyboard == null)
            {
                return;
            }

            int minHeight = 1;
            int maxHeight = m_RollSettings.MaxCameraRepeatHeight_lines;

            // Imperial input is converted back to millimetres, so the stored value is always in mm
            // whatever unit is shown.
            double newHeightMM = m_UserIOSettings.Metric
                ? newCylinderHeightFromKeyboard.Value
                : newCylinderHeightFromKeyboard.Value.From_inch_To_mm();

            // The height is checked in stripe camera lines; for example, 500 mm at 0.1 mm per line
            // is 5000 lines, which must lie between 1 and MaxCameraRepeatHeight_lines.
            double heightOfCylinderInLines = newHeightMM / m_HardwareSettings.StripeCameraResolutionMM;

            // An out-of-range value is dropped silently and the previous height stays.
            if (heightOfCylinderInLines < minHeight || heightOfCylinderInLines > maxHeight)
            {
                return;
            }
            SetNewRepeatHeight_mm(newHeightMM);
        }

        private void ChangeRepeatLengthByEnteringNumberOfRepeats()
        {
            // Calculate the maximum numbers of repeats for the up down control minimum and maximum
            int numberOfRepeatsOnCylinder = (int)Math.Round(m_CylindersSettings.RealLengthMM / m_RollSettings.PhysicalRepeatHeight_mm);

            // The keyboard starts with the current repeat count on the cylinder.
            int? numberOfCylinderRepeats = nqNumKeyboard.GetIntFromNumericalKeyboard(numberOfRepeatsOnCylinder.ToString(), false);

            if (numberOfCylinderRepeats == null)
            {
                return;
            }

            const int CYLINDER_MIN_REPEATS = 1;
            // The upper limit is how many whole stripes fit on the cylinder; 1200 mm with 100 mm
            // stripes allows at most 12 repeats.
            int cylinderMaxRepeats = (int)(m_CylindersSettings.RealLengthMM / m_ScanModeInspectionSettings.PhysicalStripeHeight_mm);

            int numberOfRepeats = numberOfCylinderRepeats.Value;
            if (numberOfRepeats < CYLINDER_MIN_REPEATS || numberOfRepeats > cylinderMaxRepeats)
            {
                return;
            }


            // The repeat height is the cylinder length shared evenly; 3 repeats on 1200 mm gives
            // 400 mm.
            double newHeightMm = m_CylindersSettings.RealLengthMM / numberOfRepeats;
            SetNewRepeatHeight_mm(newHeightMm);
        }

        private void SetNewRepeatHeight_mm(double newHeight)
        {
            // This setter is the only place in this class where the repeat height changes. Callers
            // refresh the display through UpdateRepeatInfo themselves.
            m_RollSettings.PhysicalRepeatHeight_mm = newHeight;
        }

        //Redraw the button caption for metric or Imperial
        private void Update_LengthUnit_butSetRepeatLength_Text()
        {
            // The speed label follows the same unit switch: m/min for metric, ft/min for imperial.
            if (m_UserIOSettings.Metric)
            {
                butRepeatLengthUnitSelect.Text = "mm";
                lblSpeedText.Text = TubeResources.UserMessages.SPEED_M_MIN;
            }
            else
            {
                butRepeatLengthUnitSelect.Text = "Inch";
                lblSpeedText.Text = TubeResources.UserMessages.SPEED_FT_MIN;
            }
            // Refreshes the repeat value so the number matches the new unit caption.
            UpdateRepeatInfo();
        }

        //handle button click (L0 -> L1 -> L0...)
        private void butRepeatLengthUnitSelect_Click(object sender, EventArgs e)
        {
            // Toggles the unit setting itself, not only the display, so keyboard entry also uses
            // the new unit afterwards.
            m_UserIOSettings.Metric = !m_UserIOSettings.Metric; //invert actual setting
            Update_LengthUnit_butSetRepeatLength_Text();
        }

        //End repeat length button
        #endregion Private and Protected Methods

        //Button for total count
        private void button_TotalRepeats_Click(object sender, EventArgs e)
        {
            ShowTotalCountWindow();
        }

        /// <summary>
        /// Can be called from a worker thread. It marshals itself to the UI thread, where the
        /// window is created and shown.
        /// </summary>
        private void ShowRepeatOverflowWindow()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => { ShowRepeatOverflowWindow(); }));
                return;
            }

            // Inspection is blocked while the overflow is pending. The reset handler re-enables
            // the button from CurrentInspectionEnabledStatus.
            button_Inspection.Enabled = false;

            if (repeatOverflowWindow == null)
            {
                // Only one overflow window exists at a time; it is built with the configured auto
                // reset time.
                repeatOverflowWindow = new nqRepeatOverflowWindow(m_RollSettings.MaximumNumberOfRepeatsOverflowAutoresetSecondes);
                repeatOverflowWindow.ResetEvent += RepeatCountResetEventHandler;
                repeatOverflowWindow.CreateAndShowPdfReportEvent += totalCountWindow_CreateAndShowPdfReportEventHandler;
                repeatOverflowWindow.FormClosed += repeatOverflowWindow_FormClosed;
                // Listeners are notified before the window appears so they can react to a dialog
                // being shown.
                SystemProvider.Instance.RaiseBeforeDialogShownEvent();
                repeatOverflowWindow.Show(this);
            }

            CloseReportWindow(repeatOverflowWindow);
        }

        private void ShowTotalCountWindow()
        {
            if (totalCountWindow == null)
            {
                // The window is told whether a dynamic roll map window exists at the moment it is
                // created.
                totalCountWindow = new nqTotalCountWindow(dynamicRollMapWindow != null);
                totalCountWindow.ResetEvent += RepeatCountResetEventHandler;
                totalCountWindow.CreateAndShowPdfReportEvent += totalCountWindow_CreateAndShowPdfReportEventHandler;
                totalCountWindow.FormClosed += totalCountWindow_FormClosed;
                totalCountWindow.Show();
            }

            CloseReportWindow(totalCountWindow);
        }

        /// <summary>
        /// Closes a pending create-report window, if any, and gives input back to the form that was
        /// waiting on it; the form is brought to front in either case.
        /// </summary>
        private void CloseReportWindow(Form formToEnable)
        {
            if (createReportWindow != null)
            {
                createReportWindow.Close();
                createReportWindow = null;
                formToEnable.Enabled = true;
            }

            formToEnable.BringToFront();
        }

        /// <summary>
        /// Ignores the position argument, delegates to _inv_ShowTotalCountWindow and reports
        /// success every time.
        /// </summary>
        private bool ShowTotalCountWindow(long aPos)
        {
            _inv_ShowTotalCountWindow();
            return true;
        }

        // Currently, asking a confirmation from the OP is only done when the Workflow is used.
        internal bool RepeatCountResetEventHandler(bool isStateChangeRequested, bool askForConfirmation)
        {
            // Runs the whole reset on the UI thread and hands the result back to a caller on
            // another thread.
            if (InvokeRequired)
            {
                var res = false;
                Invoke(new Action(() => { res = RepeatCountResetEventHandler(isStateChangeRequested, askForConfirmation); }));
                return res;
            }

            var rollTicketId = m_OrderService.CurrentRollTicket.RollID;
            if (rollTicketId == "-")
            {
                // If we're using QLink, we could have a ticket with the mode ROLLCOUNT, so we need to find out the actual count
                rollTicketId = m_OrderService.CurrentRollTicket.RollNumber.ToString();
            }
            // The confirmation is asked only when requested and only while QLink is in production;
            // answering No leaves the roll unchanged.
            if (askForConfirmation && m_QLinkProductionService.IsInProduction)
            {
                if (nqMessageBox.Show(String.Format(JalbeNix.QLink.Resources.Translations.WARNING_ROLL_RESET_CONFIRMATION, rollTicketId), nqMessageBoxButton.YesNo, true) == DialogResult.No)
                {
                    return false;
                }
            }
            bool createReportWindowShown = false;
            // With the data processing thread gone, nothing could confirm the pause below, so the
            // reset is abandoned.
            if (!DataProcessing.IsAlive)
            {
                return false;
            }
            // Asks normal processing to pause, queues a BreakTask, then pumps UI messages until
            // processing reports it is paused. Without this, the counters and roll map files could
            // change while they are being swapped.
            Brilato.Core.tsProductionData.Instance.PauseNormalDataProcessing = true;
            SequentialTasks.ConcurrentTasks.Add(new BreakTask());
            while (!Brilato.Core.tsProductionData.Instance.NormalDataProcessingPaused)
            {
                Application.DoEvents();
            }

            var currentIndex = m_RollCounter.RepeatIndex;
            // Moves the traversing camera's sequence start relative to the repeat index reached on
            // the finished roll.
            Brilato.Core.tsTCProductionData.Instance.RevertRepeatCounterRelativeOfSequenceStart(currentIndex);

            // Clears the defect and final stop triggers, so the new roll can raise those alarms
            // again.
            m_RepeatCounterForDefectAlreadyTrigged = false;
            m_RepeatCounterForFinalStopAlreadyTrigged = false;
            // The roll map data and defect queue of the finished roll are closed before the ticket
            // changes.
            CloseDynamicRollMapWindowAndData();
            m_DefectQueueService.Reset();
            // QLink Section
            if (m_QLinkProductionService.IsInProduction && s_licenseService.IsRunningWorkflow())
            {
                // We want to do this only if the workflow were started with Repeat1, Repeat2 roll settings
                if (m_OrderService.Current.RollCounters.ToArray().Length > 0)
                {
                    // Roll counters are updated before FinishRoll, so the finished roll keeps its
                    // final per-lane counts.
                    m_OrderService.Current.UpdateRollCounters(m_LaneService.LaneCount, m_RollCounterSettings.CountNotInspectedAsDefect);
                    SetWorkflowCounterText(false);
                }
                m_OrderService.FinishRoll();
                if (isStateChangeRequested)
                {
                    // The stop notification is built before GenerateNewRollTicket, so it refers to
                    // the roll that just ended. If the queue service is missing or refuses the
                    // event, it is only logged.
                    var notification = new ConnectNotification(ConnectNotificationType.ProductionStop, m_OrderService.CurrentRollTicket, m_OrderService.Current);
                    // Delay QLink Send operation so it doesn't influence the use interface
                    if (!((ServiceExtensions.Services[ServiceType.AsyncEventQueueService] as IAsyncEventQueueService)?.Enqueue(() => m_OrderService.OnEvent(notification)) ?? false))
                    {
                        log.Info("Couldn't enqueue ProductionStop Event.");
                    }
                }
            }
            // Switch counter and check if report window is necessary
            m_RollCounter.Swap();
            // Reports need the PDF license and at least one counted repeat; resetting an empty
            // roll creates none.
            if (s_licenseService.IsLicenseFeatureEnabled(Licenses.PdfRollReports) && currentIndex > 0)
            {
                // The only case excluded here is a workflow-licensed non-rewinder that is not in
                // production and has CreateInMakeReady off.
                if (!s_licenseService.IsLicenseFeatureEnabled(Licenses.QLinkWorkflow) ||
                    s_licenseService.IsQLinkRewinder() ||
                    (s_licenseService.IsLicenseFeatureEnabled(Licenses.QLinkWorkflow) && !s_licenseService.IsQLinkRewinder() && m_QLinkProductionService.IsInProduction) ||
                    m_PdfReportSettings.CreateInMakeReady)
                {
                    if(m_PdfReportSettings.AutomaticallyCreateReportOnRollReset)
                    {
                        // Automatic reports take the previous roll instead of the current one,
                        // since the counters were already swapped.
                        m_PdfReportService.UseCurrentRoll = false;
                        CreateReport(m_OrderService.CurrentRollTicket.RollID, m_OrderService.CurrentRollTicket.RollNumber, false);
                    }
                    else if(m_PdfReportSettings.AskToCreateAfterReset)
                    {
                        createReportWindowShown = true;
                        // The return value records that the operator was asked about a report.
                        AskToCreateAndShowPdfReport(totalCountWindow, false);
                    }
                }
            }

            if (isStateChangeRequested && !s_licenseService.IsQLinkRewinder())
            {
                // The production state changes with the finished roll's ticket, before a new
                // ticket replaces it.
                ChangeProductionState(m_OrderService.CurrentRollTicket);
            }
            m_OrderService.GenerateNewRollTicket();
            // RoadMin section
            if (s_licenseService.IsRunningWorkflow())
            {
                if (m_QLinkProductionService.IsInProduction)
                {
                    // The new ticket is added to the current position only while in production.
                    m_OrderService.Current.CurrentPosition.AddRoll(m_OrderService.CurrentRollTicket, m_RollCounterSettings.CountNotInspectedAsDefect);
                    if (isStateChangeRequested)
                    {
                        var notification = new ConnectNotification(ConnectNotificationType.ProductionStart, m_OrderService.CurrentRollTicket, m_OrderService.Current);
                        // Delay QLink Send operation so it doesn't influence the use interface
                        if (!((ServiceExtensions.Services[ServiceType.AsyncEventQueueService] as IAsyncEventQueueService)?.Enqueue(() => m_OrderService.OnEvent(notification)) ?? false))
                        {
                            log.Info("Couldn't enqueue ProductionStart Event.");
                        }
                    }
                }
                else if (isStateChangeRequested)
                {
                    // Outside production, a requested state change ends the job: the order is
                    // cleared and inspection is turned off.
                    ResetToNoJob();
                }
            }
            // The roll map is reopened only after the new ticket exists, so its reader
            // registration and data belong to the new roll.
            CreateDynamicRollMapWindowAndData();
            // Normal processing resumes only after all counters, tickets and files have been
            // switched.
            Brilato.Core.tsProductionData.Instance.PauseNormalDataProcessing = false;
            m_featureControl.OnNewRoll();
            repeatOverflowReached = false;
            // Gives back the inspection button that the overflow window may have disabled.
            button_Inspection.Enabled = CurrentInspectionEnabledStatus;
            log.Info($"Reset repeat counter at repeat {currentIndex}");
            UnfreezeResultWindows();
            return createReportWindowShown;
        }

        /// <summary>
        /// Clears the order and the job name and sets the workflow label to 0, leaving the screen
        /// with no active job.
        /// </summary>
        private void ResetToNoJob()
        {
            m_OrderService.Reset();
            m_InspectionService.InspectionEnabled = false;
            m_StorageService.CurrentJobName = null;
            button_WorkflowLabels.Text = "0";
        }

        private bool ChangeProductionState(IRollTicket prev)
        {
            // Returns whatever the QLink production service reports for the change.
            return m_QLinkProductionService.ChangeState(prev);
        }

        private void CloseDynamicRollMapWindowAndData()
        {
            // The processing threads stop before the defect file is closed, so neither thread is
            // left using a closed file.
            StopDynamicRollMapProcessingThread();
            m_DefectFileService.Close();
            StopSnapshotRecordingThread();
            if (m_StatisticsService != null)
            {
                m_StatisticsService.ResetCurrentLastProcessedLinesCounters();
            }
            // Attention here, this must also be removed after a crash, otherwise it blocks further recording!
            if (m_QLinkProductionService.IsInProduction && !new RollUserList(m_OrderService.CurrentRollTicket).Unregister(DYNAMIC_ROLLMAP_READER))
            {
                log.Warn("Couldn't unregister {0} for roll {1}", DYNAMIC_ROLLMAP_READER,
                    m_OrderService.CurrentRollTicket.RollUniqueID);
            }
        }

        private void CreateDynamicRollMapWindowAndData()
        {
            // Attention here, this must also be removed after a crash, otherwise it blocks further recording!
            if (m_QLinkProductionService.IsInProduction)
            {
                var rollUserList = new RollUserList(m_OrderService.CurrentRollTicket);
                // Registration failure is only logged; the roll map window and threads are still
                // set up.
                if (!rollUserList.RegisterReader(DYNAMIC_ROLLMAP_READER, 3000))
                {
                    log.Error("Unable to register inspection roll map reader {0} for roll {1}", DYNAMIC_ROLLMAP_READER, rollUserList.RollUniqueID);
                }
            }

            if (Brilato.Core.tsProductionData.Instance.RunDynamicRollMap)
            {
                // A new processing thread starts only when no defect file is open, so a file that
                // is still open is not opened a second time.
                if (!m_DefectFileService.IsFileOpen)
                {
                    CreateAndStartDynamicRollMapProcessingThread();
                }
                CreateDynamicRollMapWindow();
            }
            else
            {
                // When the dynamic roll map is off, any existing window is taken down.
                DestroyDynamicRollMapWindow();
            }

            if (Brilato.Core.tsProductionData.Instance.RunSnapshotRecording)
            {
                CreateAndStartSnapshotRecordingThread();
            }
        }

        private void OnProductionStateChangeRequest(bool confirmationRequired)
        {
            // When the order directory was full, the space is checked again once. If it is still
            // full, the request is dropped without a message.
            if (m_OrderDirectoryFull)
            {
                CheckNASSpace();
                if (m_OrderDirectoryFull)
                {
                    return;
                }
            }

            bool canChangeState = true;
            IProductionState current = m_QLinkProductionService.CurrentState;
            if (!m_OrderService.IsReady)
            {
                nqMessageBox.Show(JalbeNix.QLink.Resources.Translations.QLINK_NOT_READY, nqMessageBoxButton.OK, true);
                return;
            }

            // Without a QLink workflow, production is allowed only when production without QLink
            // is configured.
            if (current == JalbeNix.QLink.Services.ProductionState.ProductionStates.NoWorkflow && !m_QLinkConfig.UseProductionWithoutQLink)
            {
                log.Warn("Current TubeScan session is not licensend for QLink Press/Archiver");
                nqMessageBox.Show(JalbeNix.QLink.Resources.Translations.WARNING_NO_QLINK_LICENSE, nqMessageBoxButton.OK, true);
                return;
            }
            // Entering production needs the dynamic roll map, a reference image and a valid order.
            if (current.Next == JalbeNix.QLink.Services.ProductionState.ProductionStates.InProduction)
            {
                if (!m_RollMapSettings.UseDynamicRollMap)
                {
                    // When the operator agrees, the roll map is enabled and the whole request runs
                    // again, repeating every check.
                    Action r = () => { m_RollMapSettings.UseDynamicRollMap = true; OnProductionStateChangeRequest(confirmationRequired); };
                    var changeToProductionModeWindow = new InteractionWindow("Dynamic RollMap is not activated though necessary for using QLink Workflow. Do you wish to activate RollMap and start production?", r);
                    changeToProductionModeWindow.ShowDialog();
                    return;
                }
                if(!m_ReferenceImageService.ReferenceImagePresent)
                {
                    nqMessageBox.Show(TubeResources.UserMessages.NO_REFERENCE_IMAGE, nqMessageBoxButton.OK, true);
                    canChangeState = false;
                }
                else if (!m_OrderService.CanChangeOrder())
                {
                    nqMessageBox.Show(JalbeNix.QLink.Resources.Translations.NO_ORDER_NO_PRODUCTION, nqMessageBoxButton.OK, true);
                    // After the message, the roll info input window opens so an order can be
                    // entered.
                    ShowQLinkRollInfoInputWindow();
                    canChangeState = false;
                }
            }
            if (current.Next == JalbeNix.QLink.Services.ProductionState.ProductionStates.InProduction && !m_OrderService.IsReady)
            {
                nqMessageBox.Show(JalbeNix.QLink.Resources.Translations.QLINK_OFFLINE_PRODUCTION_ON, nqMessageBoxButton.OK, true);
                canChangeState = false;
            }
            else if (current.Next == JalbeNix.QLink.Services.ProductionState.ProductionStates.MakeReady)
            {
                // Leaving production asks for confirmation only when confirmationRequired is set.
                if (confirmationRequired && nqMessageBox.Show(JalbeNix.QLink.Resources.Translations.WARNING_PRODUCTION_STATE_OFF, nqMessageBoxButton.YesNo, true) == DialogResult.No)
                {
                    canChangeState = false;
                }
            }

            if (canChangeState)
            {
                // Performs the actual switch through a roll reset with a state change and no
                // second confirmation.
                RepeatCountResetEventHandler(canChangeState, false);
            }
        }

        private void CreateDynamicRollMapWindow()
        {
            if (Brilato.Core.tsProductionData.Instance.RunDynamicRollMap)
            {
                if (dynamicRollMapWindow == null)
                {
                    // The WPF roll map window runs on its own dispatcher thread. Events are wired
                    // only when the window is first created.
                    dynamicRollMapWindow = new DispatcherWindowThread<nqWPFRollMapWindow>("RollMapWindow");
                    dynamicRollMapWindow.Window.Closing += dynamicRollMapWindow_CollapsingOrClosing;
                    dynamicRollMapWindow.Window.DefectTeach += DynamicRollMapWindow_DefectTeach;
                    dynamicRollMapWindow.Window.DefectSelected += dynamicRollMap_DefectSelected;
                    dynamicRollMapWindow.Window.EventSelected += dynamicRollMapWindow_EventSelected;
                    dynamicRollMapWindow.Window.FreezeClicked += dynamicRollMap_FreezeClicked;
                    dynamicRollMapWindow.Window.FreezeChanged += DynamicRollMapWindow_FreezeChanged;
                    dynamicRollMapWindow.Window.Released += dynamicRollMap_EvtRelease;
                    dynamicRollMapWindow.Window.NullResetClicked += RepeatCountResetEventHandler;
                    // Makes the window the presenter that the defect presenters registrar serves.
                    TubeScanServer.DefectPresentersRegistrarInstance.Presenter = dynamicRollMapWindow.Window;
                }
                // Lane count and roll are set through the window's own dispatcher, because WPF
                // objects can only be touched on the thread that owns them.
                dynamicRollMapWindow.Window.Dispatcher.Invoke(() =>
                {
                    dynamicRollMapWindow.Window.ActiveLanes = m_LaneService.LaneCount;
                    dynamicRollMapWindow.Window.ActiveRoll = m_OrderService.CurrentRollTicket;
                });
                // With inspection off, the window can be minimized automatically, unless the
                // NoAutoHide argument is set.
                if (!m_InspectionService.InspectionEnabled && m_RollMapSettings.IconizeOnInspectionOff && !CommandLineParser.Arguments.Instance["NoAutoHide"].IsSet)
                {
                    MinimizeDynamicRollMapWindow();
                }
            }
        }

        private void DynamicRollMapWindow_DefectTeach(SelectedDefect selected)
        {
            // Ignores a teach request when nothing is selected or no processing object exists.
            if (selected == null || dynamicRollMapProcessingClassObject == null)
            {
                return;
            }

            dynamicRollMapProcessingClassObject.Teach(selected, m_DefectFileService.GetWasteMask(selected.DefectPosition));
            // Stores the defect and event storage indexes of the last taught selection.
            lastDefectSelectedDefectStorageIndex = selected.DefectStorageIndex;
            lastDefectSelectedEventStorageIndex = selected.EventStorageIndex;
        }

        private void DynamicRollMapWindow_FreezeChanged(bool isFrozen)
        {
            // Runs asynchronously on the main dispatcher, because the event comes from the roll
            // map window's thread.
            m_Dispatcher.InvokeAsync(() =>
            {
                if (traversingCameraControlWindow != null)
                {
                    traversingCameraControlWindow.InternalHideTCLiveWindow = isFrozen;
                }
            });
        }

        internal void DestroyDynamicRollMapWindow()
        {
            if (dynamicRollMapWindow != null)
            {
                TubeScanServer.DefectPresentersRegistrarInstance.Presenter = null;
                // Sets the close action to Close so the window really closes instead of only
                // collapsing.
                dynamicRollMapWindow.Window.CloseAction = CloseAction.Close;
                dynamicRollMapWindow.Close();
                // Keeps pumping messages until the field becomes null. This method never sets it,
                // so the close has to lead to that, or the loop does not end.
                while (dynamicRollMapWindow != null)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(1);
                }
            }
        }

        private void OnDefectSelected(IDefect defect, DefectSelectionAction selectionAction)
        {
            // Queues the selection as a task on the main dispatcher, so it runs in order with the
            // other concurrent tasks.
            m_Dispatcher.InvokeAsync(() =>
            {
                SequentialTasks.ConcurrentTasks.Add(new SpecialFromDefectQueueTask(defect, selectionAction));

                // Offline results are shown for every action except ResultViewAfterPosition.
                if (selectionAction != DefectSelectionAction.ResultViewAfterPosition)
                {
                    SetOfflineInspectionResults(defect.InspectionResult, defect.RepeatID);
                }
            });
        }

        private void dynamicRollMapWindow_EventSelected(ISelectedDefect eventEntry)
        {
            dynamicRollMap_DefectSelected(eventEntry);
            // After the normal selection handling, shows the event's type as an offline result at
            // its position, truncated to an int.
            m_Dispatcher.InvokeAsync(() => { SetOfflineInspectionResults(eventEntry.DefectType, (int)eventEntry.DefectPosition); });
        }
    }

    #endregion partial class TubeScanMain
}

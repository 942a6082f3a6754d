/*
 * Wires the main window to settings objects, services and external requests, and keeps its
 * controls, layout and inspection state in step with them. Property-change handlers react either
 * to one named property or to a null or empty name, which marks a whole-object change, and then
 * update controls, clear zone data or stop offline processing. External requests for system state,
 * repeat configuration and splices are routed into the same click handlers and reset routines the
 * operator's buttons use. Closing is split into two passes: the first cancels the close and runs
 * the shutdown steps on the UI dispatcher from a background task, and the second lets the close go
 * through.
 */
#pragma warning disable VSTHRD100, VSTHRD110
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;

using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;
using AuxiliaryFunctions.Extensions;
using JalbeNix.Lanes;
using JalbeNix.Utils;

using NLog;

using Brilato.Core;
using Brilato.Core.DistanceMonitoring;
using Brilato.Core.SystemSettings;
using Brilato.Licensing;
using JalbeNix.DefectQueue;
using JalbeNix.QLink.Services;
using JalbeNix.ServiceRegistry;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.IO;
using TubeContracts.QLink;
using TubeContracts.QLink.Production;



using TubeResources;

using TubeScan.Inspection;

using TubeSpeedAlgorithms;
using IWebViewingSettings = Brilato.Core.IWebViewingSettings;

using Directories = AuxiliaryFunctions.IO.Directories;

namespace TubeScan
{
    public partial class TubeScanMain : Form, ITSDebug
    {
        #region - - - form control - - -

        /// <summary>
        /// Resizes any form to the primary monitor rectangle's size; its position is left
        /// unchanged.
        /// </summary>
        public static void SetPrimaryMonitorFormSize(Form form)
        {
            form.Size = nqConst.PrimaryMonitorRectangle.Size;
        }

        /* used for the Hide event of the traversing camera window
         */
        public void AfterTraversingCameraControlWindowHide()
        {
            // WPF window is not actually hidden when second monitor is available
            if (!nqPresentation.SecondMonitorAvailable)
                traversingCameraWindowWPF.Visibility = System.Windows.Visibility.Hidden;

            // The main form is raised first so that an open settings window can then be raised
            // above it; the reverse order would leave the settings window hidden behind the main
            // form.
            BringToFront();

            if (settingsWindow != null && settingsWindow.Visible)
                settingsWindow.BringToFront();
        }
    
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Dialog keys such as Tab, arrows and Enter would otherwise be consumed by dialog
            // processing, so they are forwarded to OnKeyDown and CheckKey first; the base call
            // still runs and its result is returned, so normal dialog handling is kept.
            OnKeyDown(new KeyEventArgs(keyData));
            CheckKey(keyData);
            return base.ProcessDialogKey(keyData);
        }

        #endregion - - - form control - - -


        #region - / - handle NAS overflow - / -

        void CheckNASSpace()
        {
            // The full flag is cleared on every call, so it only stays set while the last check
            // found free space below the minimum.
            m_OrderDirectoryFull = false;

            string path;

            // The check is skipped when a debugger is attached, when the license is neither a
            // QLink press nor an archiver, or when the free-space query fails; in all of these
            // cases the order directory counts as not full.
            if (!System.Diagnostics.Debugger.IsAttached &&
                s_licenseService.IsQLinkPressOrArchiver() &&
                Directories.GetDirectoryFree(Directories.PathOrders, out path, out long free, out long total))
            {
                int minGB = m_QLinkSettings.MinOrdersSpaceGB;
                int warnGB = m_QLinkSettings.WarnOrdersSpaceGB;

                // Limits are in GB and free space is in bytes; the 1024L literal keeps the product
                // in long arithmetic, since an int overflows above about 2 GB. For example, warnGB
                // = 50 gives 53,687,091,200 bytes. A zero or negative warn limit turns off the
                // whole check, the minimum limit included.
                if (warnGB > 0 && free < warnGB * 1024L * 1024 * 1024)
                {
                    var pathStr = Directories.PathOrders;

                    // When the orders path resolves to another location, the message shows both as
                    // "configured -> resolved"; a difference only in letter case does not count.
                    if(!pathStr.Equals(path, StringComparison.InvariantCultureIgnoreCase))
                    {
                        pathStr += " -> " + path;
                    }
                    // BytesToSize yields a two-part result, and both parts of free and of total
                    // space are passed separately into the message format.
                    var freeNas = free.BytesToSize();
                    var totalNas = total.BytesToSize();

                    m_StatusMessageService.PopupMessage(
                        string.Format(UserMessages.NAS_GETTING_FULL_WARNING,
                        pathStr,
                        freeNas.Item1, freeNas.Item2,
                        totalNas.Item1, totalNas.Item2,
                        minGB),
                        null, null, null, MessageButtons.Ok, InteractionWindowStatus.Warning);

                    // The minimum check sits inside the warning branch, so the directory is only
                    // marked full when free space is also below the warning limit. With warn 50
                    // and min 10, 8 GB free gives a popup and the full flag, while 20 GB free
                    // gives only the popup.
                    if (minGB > 0 && free < minGB * 1024L * 1024 * 1024)
                    {
                        m_OrderDirectoryFull = true;
                    }
                }
            }
        }

        #endregion


        #region - / - property listeners - / -

        void OnImageAcquisitionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means all properties changed, so it is treated like a
            // change of the stripe-repeat height itself.
            switch (e.PropertyName)
            {
                case null:
                case "":
                case nameof(IImageAcquisitionSettings.CameraRepeatHeightCorrected_lines):
                    // The old and new values go to the crash diagnostics, and the new value is
                    // then kept as the old value for the next change.
                    CrashDiagnostic.Add("CameraRepeatHeightLinesChanged", $"CameraRepeatHeightCorrected_lines: {m_OldCameraRepeatHeightCorrected_lines} => {m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines}");
                    m_OldCameraRepeatHeightCorrected_lines = m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines;
                    break;
            }
        }

        void OnScanModeInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case null:
                case "":
                case nameof(IScanModeInspectionSetting.CameraStripeHeight_lines):
                    // Logs the previous and current stripe height in the same way as the repeat
                    // height handler, then stores the current value for the next comparison.
                    CrashDiagnostic.Add("CameraStripeHeightChanged", $"CameraStripeHeight_lines: {m_OldCameraStripeHeight_lines} => {m_ScanModeInspectionSettings.CameraStripeHeight_lines}");
                    m_OldCameraStripeHeight_lines = m_ScanModeInspectionSettings.CameraStripeHeight_lines;
                    break;
            }
        }

        private void UpdateRewinderType()
        {
            // Picks the rewinder button image by rewinder type; None and any unknown value hide
            // the button.
            switch (m_HardwareSettings.RewinderType)
            {
                case RewinderType.Horizontal:
                    btnTableRewinderControl.Visible = true;
                    btnTableRewinderControl.Image = Properties.Resources.butRewinderHorizontal;
                    break;
                case RewinderType.Vertical:
                    btnTableRewinderControl.Visible = true;
                    btnTableRewinderControl.Image = Properties.Resources.butRewinderVertical;
                    break;
                case RewinderType.None:
                default:
                    btnTableRewinderControl.Visible = false;
                    break;
            }
        }

        void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Null, empty or RewinderType changes all refresh the button; other hardware
            // properties are ignored.
            switch(e.PropertyName)
            {
                case null:
                case "":
                case nameof(IHardwareSettings.RewinderType):
                    UpdateRewinderType();
                    break;
            }
        }

        void OnRegistrationChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Only a null name counts as a whole-object change here, and an empty name does
                // not. The flag is set before AdjustRepeatZone is queued, so the registration
                // position is updated when the zone is adjusted on the dispatcher.
                case null:
                case nameof(IRegistrationSettings.RegistrationSampleZoneX):
                case nameof(IRegistrationSettings.RegistrationSampleZoneY):
                    m_RepeatRegistration.UpdateRegistrationPosition = true;
                    m_Dispatcher.InvokeAsync(AdjustRepeatZone);
                    break;
            }
        }

        void btnTableRewinderControl_Click(object sender, EventArgs e)
        {
            // The external rewinder tool is created once and reused on later clicks. It is made
            // topmost unless a debugger is attached, and the Topmost command-line argument forces
            // topmost even then.
            if (m_HardwareSettings.RewinderType != RewinderType.None)
            {
                if (m_TableRewinderController == null)
                {
                    m_TableRewinderController = new ExternalApplication(m_HardwareSettings.RewinderToolPath, null, !Debugger.IsAttached || CommandLineParser.Arguments.Instance["Topmost"].IsSet);

                    // The numpad handlers are attached only when the controller is created, so a
                    // later change of ShowNumPadForRewinderTool does not affect an existing
                    // controller.
                    if (m_HardwareSettings.ShowNumPadForRewinderTool)
                    {
                        m_TableRewinderController.OnHideKeyboard += OnHideTableRewinderKeyboard;
                        m_TableRewinderController.OnShowKeyboard += OnShowTableRewinderKeyboard;
                    }
                }
                m_TableRewinderController.Show();
            }
        }

        void OnShowTableRewinderKeyboard(IntPtr obj)
        {
            // Any keyboard already open is closed, and its position is remembered so that the new
            // one opens in the same place.
            if (m_TableRewinderKeyboard != null)
            {
                m_TableRewinderKeyboardLocation = m_TableRewinderKeyboard.Location;
                m_TableRewinderKeyboard.Close();
            }

            m_TableRewinderKeyboard = nqNumKeyboard.OpenNumBlock(obj);
            // Point.IsEmpty is true for (0,0), so a keyboard remembered at the top-left corner is
            // not moved there and keeps the position OpenNumBlock gives it.
            if (!m_TableRewinderKeyboardLocation.IsEmpty)
                m_TableRewinderKeyboard.Location = m_TableRewinderKeyboardLocation;
        }

        void OnHideTableRewinderKeyboard(IntPtr obj)
        {
            if (m_TableRewinderKeyboard != null)
            {
                // The position is remembered before closing so that the next keyboard shown for
                // the rewinder tool reappears where the user left it.
                m_TableRewinderKeyboardLocation = m_TableRewinderKeyboard.Location;
                m_TableRewinderKeyboard.Close();
                m_TableRewinderKeyboard = null;
            }
        }

        void OnUISettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IUISettings.MovableMainWindow))
            {
                ChangeWindowStyle();
            }
        }

        void ChangeWindowStyle()
        {
            // Movable mode uses a sizable 1024x768 client window without a control box, placed at
            // the saved position and clamped to the working area of the screen that holds it.
            if(m_UISettings.MovableMainWindow)
            {
                ControlBox = false;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.Sizable;
                ClientSize = new Size(1024, 768);

                var corner = new Point(0, 0);
                var pos = m_UISettings.MainWindowPosition;
                // If no screen contains the saved point, the corner stays at (0,0). Example:
                // working area right edge 1920, saved X 1500 and window width 1040 gives 1500+1040
                // > 1920, so X becomes 880.
                foreach (var screen in Screen.AllScreens)
                {
                    if (screen.Bounds.Contains(pos))
                    {
                        var right = screen.WorkingArea.Right;
                        var bottom = screen.WorkingArea.Bottom;
                        corner.X = (pos.X + Width > right) ? right - Width : pos.X;
                        corner.Y = (pos.Y + Height > bottom) ? bottom - Height : pos.Y;
                        break;
                    }
                }
                // The handler is attached before Location is set, so the clamped position is
                // written back to the settings at once. Later moves by the user are stored too.
                LocationChanged += OnLocationChanged;
                Location = corner;
            }
            else
            {
                // Fixed mode stops tracking moves and fills the primary monitor as a borderless
                // maximized window.
                LocationChanged -= OnLocationChanged;
                Left = nqConst.PrimaryMonitorRectangle.Left;
                Top = nqConst.PrimaryMonitorRectangle.Top;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
            }

            // The lane dividers depend on the window geometry, so they are redrawn after either
            // style change.
            RefreshLaneDividers();
        }

        void OnLocationChanged(object sender, EventArgs e)
        {
            m_UISettings.MainWindowPosition = Location;
        }

        void OnAutoMatrixChanged(AutoMatrixState obj)
        {
            switch (obj)
            {
                // Only Ready re-enables the control panel and shows the new reference. Any other
                // state sets the overrun-suppression flag, and this handler never clears that
                // flag.
                case AutoMatrixState.Ready:
                    try
                    {
                        // When manual recalculation of matrix is done the
                        // inspection feature is disabled and the control panel is unavailable
                        _inv_SetControlPanelEnabledState(true);

                        // ShowNewReference runs on the UI thread through a blocking Invoke.
                        // Failures inside it and failures of the Invoke itself are caught
                        // separately and only logged as warnings, so a bad reference image cannot
                        // throw out of the event.
                        Invoke(new Action(() =>
                        {
                            try
                            {
                                ShowNewReference();
                            }
                            catch (Exception ex)
                            {
                                log.Warn(ex, "Error showing new reference image");
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        log.Warn(ex, "Error invoking ShowNewReference");
                    }
                    break;
                default:
                    m_suppressDataOverrunHandling = true;
                    return;
            }
        }

        void OnDefectQueueSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Toggling the defect queue display stops offline processing, so it restarts under the
            // new setting.
            if (e.PropertyName == nameof(IDefectQueueSettings.Show))
            {
                m_featureControl.StopOffline();
            }
        }

        void OnRollMapSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IRollMapSettings.UseDynamicRollMap))
            {
                m_featureControl.StopOffline();
            }
        }

        void OnVDPZonesAccepted()
        {
            m_InspectionService.InvalidateMinMaxImages();
        }

        void OnJobSave(IStorage obj)
        {
            // The reference image description is saved next to the job's storage directory only
            // when a reference exists, so jobs without a reference get no reference file.
            var info = m_ReferenceImageService.ReferenceImageInfo;

            if (!info.IsEmpty)
            {
                info.Save(Path.Combine(obj.Info.Directory, Files.ReferenceFileName));
            }
        }


        void OnDefectViewEnhancementSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change in the number of blobs enhanced per filter turns inspection off, so it has
            // to be started again with the new value.
            if (e.PropertyName == nameof(IDefectViewEnhancementSettings.NumberOfBlobsToEnhancePerBlobFilter))
            {
                DeactivateInspection(false);
            }
        }

        void OnCameraPausedResumed(object sender, CameraStripeEventArgs args)
        {
            // Pausing or resuming the camera clears the defect and rewinder-control queues and
            // informs I2C; the false argument is passed as is.
            ClearDefectAndRewinderControlQueuesAndInformI2C(false);
        }

        void OnClearLabelInspectionSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the switch to enabled reacts; disabling leaves the zones as they are.
            if (e.PropertyName == nameof(IClearLabelInspectionSettings.IsEnabled) && m_ClearLabelInspectionSettings.IsEnabled)
            {
                // when enabling ClearLabelInspection and the zones are automagically set from the reference image
                // We need to get rid of possible other zones.
                ZoneSettings.ClearMatrixAndSecondaryZones();

                // Matrix detection is set to no zone type, and the min/max images and the
                // reference image are rebuilt so they match the new zone set.
                m_AutoMatrixDetectionSettings.ZoneType = ZoneType.None;
                m_InspectionService.InvalidateMinMaxImages();
                m_ReferenceImageService.RefreshReferenceImage();
            }
        }

        void OnWebViewingSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes raised while settings are being deserialized are ignored, so loading a job
            // does not wipe its zones.
            if (m_StorageService.IsDeserializing == SerializationState.NotDeserializing)
            {
                switch (e.PropertyName)
                {
                    // Rotation calls ClearAllZoneData with true and mirroring calls it with false;
                    // other web-viewing properties leave zones alone.
                    case nameof(IWebViewingSettings.RotateLiveImage):
                        ClearAllZoneData(true);
                        break;
                    case nameof(IWebViewingSettings.MirrorUpDown):
                    case nameof(IWebViewingSettings.MirrorLeftRight):
                        ClearAllZoneData(false);
                        break;
                }
            }
        }

        void HandleCameraErrorStatusVisibility()
        {
            // With VISION the vision error panel is shown. When a traversing camera is also
            // expected, the IDS panel appears too, and the vision panel is shifted 200 pixels
            // right and narrowed by 200, so its right edge stays put and its right-anchored
            // stripe-camera label and icon keep their place.
            if (VISION)
            {
                panelCameraErrorsVision.Visible = true;
                if (m_HardwareSettings.TraversingCameraExpected)
                {
                    panelCameraErrorsIDS.Visible = true;
                    labelStripeCameraErrorsVision.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                    pictureBoxStripeCameraErrorsVision.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                    panelCameraErrorsVision.Left += 200;
                    panelCameraErrorsVision.Width -= 200;
                }
                else
                {
                    panelCameraErrorsIDS.Visible = false;
                }
            }
            else
            {
                // Without VISION only the IDS error panel is shown.
                panelCameraErrorsIDS.Visible = true;
                panelCameraErrorsVision.Visible = false;
            }
        }

        void OnDefectQueueServiceReleased()
        {
            // The release event may arrive off the UI thread, so unfreezing the result windows and
            // stopping offline processing are queued on the dispatcher and run in that order.
            m_Dispatcher.InvokeAsync(() =>
            {
                UnfreezeResultWindows();
                StopOffline();
            });
        }

        private void OnFeatureZoneSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            pictureBox_ReferenceImageOverlay.Refresh();
        }

        private void OnRollSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A new physical repeat height goes through the repeat-length routine, while a new
                // images-per-lane value closes the selection list and updates the button caption.
                case nameof(RollSettings.PhysicalRepeatHeight_mm):
                    OnRepeatLengthChanged();
                    break;
                case nameof(RollSettings.ImagesPerLane):
                    lbxImagesPerLane.Visible = false;
                    butImagesPerLane.Text = m_RollSettings.ImagesPerLane.ToString();
                    break;
            }
        }

        #endregion - / - property listeners - / -


        #region - / - lane service - / -

        void LaneService_ReferenceImageRequested()
        {
            // if live view is not on we toggle the camera acquiring a stripe
            if (!tsProductionData.Instance.CameraAcquisitionEnabled)
                ToggleCameraAcquisition();

            GrabNewReferenceImage();
        }

        void OnReferenceImagePresentChanged()
        {
            // The call is marshalled to the UI thread with a blocking Invoke and re-entered there,
            // so the lane controls are only touched on the thread that owns them.
            if (InvokeRequired)
            {
                Invoke(new Action(() =>
                {
                    OnReferenceImagePresentChanged();
                }));
                return;
            }

            // The lane controls are enabled only while a reference image is present.
            LaneControlsSetEnabledState(m_ReferenceImageService.ReferenceImagePresent);
        }

        void OnSpliceRequested()
        {
            // A splice request resets the repeat count the same way the roll-reset path does, with
            // both flags false.
            RepeatCountResetEventHandler(false, false);
        }

        #endregion - / - lane service - / -


        #region - / - System state change request - / -

        internal void OnSystemStateChangeRequested(SystemStates requestedState)
        {
            // Each of the four parts is handled independently, and Unavailable means that part is
            // left as it is. The camera is toggled through the live-view click handler, and only
            // when the requested state differs from the current one, since the handler toggles.
            if (requestedState.Camera != SystemState.Unavailable)
            {
                var enable = requestedState.Camera == SystemState.Enabled;
                if (enable != tsProductionData.Instance.CameraAcquisitionEnabled)
                {
                    butLiveView_Click(null, null);
                }
            }

            if (requestedState.Reference != SystemState.Unavailable)
            {
                // Enabled grabs a reference only if none is present, RequestNew always grabs a new
                // one, and any other available value discards the current reference.
                if (requestedState.Reference == SystemState.Enabled || requestedState.Reference == SystemState.RequestNew)
                {
                    if (!m_ReferenceImageService.ReferenceImagePresent || requestedState.Reference == SystemState.RequestNew)
                    {
                        GrabNewReferenceImage();
                    }
                }
                else
                {
                    DiscardReferenceImage(false);
                }
            }

            if (requestedState.Inspection != SystemState.Unavailable)
            {
                var enable = requestedState.Inspection == SystemState.Enabled;
                if (enable != m_InspectionService.InspectionEnabled)
                {
                    // The inspection button click is run on the UI thread from a pool task, so
                    // this method returns without waiting for the toggle to finish.
                    Task.Run(() =>
                    {
                        return Invoke(new Action(() =>
                        {
                            button_Inspection_Click(null, null);
                        }));
                    });
                }
            }

            if (requestedState.Production != SystemState.Unavailable)
            {
                var enable = requestedState.Production == SystemState.Enabled;
                // A mismatch with the current production state raises the production state change
                // request event. If the service is already out of production and that is what was
                // requested, the repeat count is reset and the job is cleared.
                if (enable != m_QLinkProductionService.IsInProduction)
                {
                    SystemProvider.Instance.RaiseRequestProductionStateChangeEvent(false);
                }
                else
                {
                    if(!enable)
                    {
                        RepeatCountResetEventHandler(false, false);

                        ResetToNoJob();
                    }
                }
            }
        }

        #endregion
        #region - / - RepeatConfigurationChangeRequest - / - 

        void OnRepeatConfigurationChangeRequest(double repeatHeightMM, int imagesPerLane, double leftLaneOffset, double webWidth, double[] lanes)
        {
            // Images per lane is clamped to 1..4 before use, so 0 becomes 1 and 7 becomes 4. The
            // setting is written only when it changes, which avoids a needless change event.
            if (imagesPerLane < 1)
                imagesPerLane = 1;
            else if (imagesPerLane > 4)
                imagesPerLane = 4;

            if(imagesPerLane != m_RollSettings.ImagesPerLane)
            {
                m_RollSettings.ImagesPerLane = imagesPerLane;
            }

            // store old settings to know if VDP reference need to be rerun.
            var oldLanes = m_SnapshotLaneService.SnapshotWebLanes;
            m_LaneService.SetLanes(leftLaneOffset, lanes);
            // The old lane snapshot is taken before SetLanes so the new lanes can be compared with
            // it; only moved lanes turn inspection off and reset the repeat count.
            if(oldLanes.Moved(m_SnapshotLaneService.SnapshotWebLanes))
            {
                DeactivateInspection(false);
                RepeatCountResetEventHandler(false, false);
            }

            // The repeat height is reapplied only when it differs exactly from the stored value.
            if (m_RollSettings.PhysicalRepeatHeight_mm != repeatHeightMM)
            {
                SetNewRepeatHeight_mm(repeatHeightMM);
            }
        }

        #endregion

        #region - / - Service Report - / -

        private void AttachServiceUIHandler()
        {
            (Services[ServiceType.DistortionUI] as IDistortionUIService).NewCalibrationImageRequested += (Invoker)new Action(() =>
            {
                GrabNewReferenceImage();
            });
            // The requests of the hot folder and QLink (QLink Connect) to the window.
            var connect = (IQLinkConnectNotificationService)Services[ServiceType.QLinkConnect];
            // QLink Connect requests are routed into the same handlers the form uses for its own
            // buttons: splice, system state, repeat configuration and roll reset.
            connect.SpliceRequest += OnSpliceRequested;
            connect.SystemStateRequest += OnSystemStateChangeRequested;
            connect.RepeatConfigurationChangeRequest += OnRepeatConfigurationChangeRequest;
            connect.ResetRoll += RepeatCountResetEventHandler;
            // The live and offline images go to the glow manager's view.
            m_StrobeWindowUpdater.ViewUpdated += OnStrobeViewUpdated;
        }

        #endregion


        #region - / - contructor to initialize GUI and devices - / -

        void ProductionStateManager_StateChanged(IProductionState state, IRollTicketInfo prev)
        {
            // Any state other than InProduction counts as ended. The repeat-length,
            // images-per-lane, lane-count and job buttons are locked during production so the roll
            // setup cannot change mid-roll.
            var productionEnded = state != JalbeNix.QLink.Services.ProductionState.ProductionStates.InProduction;
            butSetRepeatLength.Enabled = productionEnded;
            butImagesPerLane.Enabled = productionEnded;
            butSetNoOfLanes.Enabled = productionEnded;
            button_Jobs.Enabled = productionEnded;
        }

        void Production_MachineStoppedStateChanged(bool machineStopped)
        {
            // Only the transition to stopped reacts, by telling feature control and bringing all
            // defect files up to maximum; a restart does nothing here.
            if(machineStopped)
            {
                m_featureControl.OnMachineStopped();
                m_DefectFileService.UpdateAllToMaximum();
            }
        }

        void SystemProvider_BeforeDialogShownEvent()
        {
            // Re-enters itself on the UI thread through a blocking Invoke, then minimizes the
            // dynamic windows before a dialog is shown.
            if (InvokeRequired)
            {
                Invoke(new Action(() =>
                {
                    SystemProvider_BeforeDialogShownEvent();
                }));
                return;
            }
            MinimizeDynamicWindows();
        }

        void SystemProvider_AfterDialogClosedEvent(string name)
        {
            // Only the closing of the repeat overflow window is handled; any other or blank dialog
            // name returns before any thread switch.
            if (string.IsNullOrWhiteSpace(name) || name != "RepeatOverflowWindow")
                return;

            if (InvokeRequired)
            {
                Invoke(new Action(() =>
                {
                    SystemProvider_AfterDialogClosedEvent(name);
                }));
                return;
            }

            // The roll map window is a WPF window, so it is restored through its own dispatcher,
            // and only when it exists.
            dynamicRollMapWindow?.Window.Dispatcher.InvokeAsync(() =>
            {
                dynamicRollMapWindow.Window.VisualRestore();
            });

            var w = m_featureControl.DistanceMonitoring.ResultsWindow;
            // The distance-monitoring results window is reshown only when there is visible
            // content, inspection is on and the window exists.
            if (DistanceMonitoring.Instance.HasVisibleContent && m_InspectionService.InspectionEnabled && w != null)
            {
                w.Show();
            }
        }

        void SystemProvider_MeasurementZoneSettingsChangedEvent()
        {
            // The distance-monitoring zones are rebuilt from the measurement and web-viewing
            // settings, and the min/max images are then invalidated so they match the new zones.
            m_RepeatReferenceHandling.CreateDistanceMonitoringZones(m_MeasurementSettings, m_WebViewingSetting);
            m_InspectionService.InvalidateMinMaxImages();
        }

        #endregion - / - contructor to initialize GUI and devices - / -


        #region - / - debugging options - / -

        void ITSDebug.GenerateDebugDefects(int count)
        {
            // Arms emergency defect generation for the given count and writes a note in the debug
            // output box.
            mEyeThreadClassObject.SetEmergencyGenerateDefects(count);
            DebugOutput.tbxBestMatch.AppendText($"Activate emergency defect generation for {count} errors.\r\n");
        }

        void ITSDebug.SaveDebugImages(int count)
        {
            // The same count is set on both the repeat inspection and its coarse inspection, so
            // both save images.
            m_RepeatInspection.EmergencySaveImages = m_RepeatInspection.m_CoarseInspection.EmergencySaveImages = count;
            DebugOutput.tbxBestMatch.AppendText($"Activate emergency image save for {count} errors.\r\n");
        }

        #endregion


        #region - / - Form closing code - / -

        private void TubeScanMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The first pass runs the shutdown and cancels the close. It then sets shouldOnlyClose
            // and closes again, and that second pass only logs and flushes the log.
            if (!shouldOnlyClose)
            {
                log.Info("Exiting TubeScan");

                if (Settings.IsModified)
                {
                    // With a loaded job and unsaved settings the user chooses Yes (save, then
                    // exit), No (validate settings into the job, then exit) or Cancel (the close
                    // stays cancelled). The close is cancelled now in every case, because
                    // exitWindow_CloseProgram does the exit later.
                    if (m_StorageService.JobIsLoaded)
                    {
                        m_StatusMessageService.PopupMessage(String.Format(UserMessages.SAVE_JOB, m_StorageService.CurrentReportJobName),
                            () =>
                            {
                                m_StorageService.Save();
                                exitWindow_CloseProgram();
                            },
                            () =>
                            {
                                Settings.Validate(StoreIn.Job);
                                exitWindow_CloseProgram();
                            }, null, MessageButtons.YesNoCancel);

                        e.Cancel = true;
                        return;
                    }

                    // Without a loaded job, modified settings are saved without asking.
                    m_StorageService.Save();
                }

                GuiUpdateTimer.Stop();

                StartExitWatchdog();

                // The dispatcher is captured here on the UI thread; Dispatcher.CurrentDispatcher
                // read inside the pool task would create a new dispatcher for that thread instead.
                var disp = Dispatcher.CurrentDispatcher;
                Task.Run(() =>
                {
                    // Each shutdown step is a separate blocking Invoke, so the steps run in order
                    // on the UI thread and the UI can process messages between them. The rewinder
                    // unloads its roll and announces it is terminating before the system threads
                    // stop.
                    disp.Invoke(() =>
                    {
                        if (null != m_QLinkRewinder)
                        {
                            m_QLinkRewinder.UnloadRoll();

                            m_QLinkRewinder.NotifyUpdate(TubeSystem.Objects.NotifyAction.RewinderTerminating);
                        }
                    });

                    disp.Invoke(() =>
                    {
                        TerminateSystemThreads();
                    });

                    disp.Invoke(() =>
                    {
                        // A roll still in production is finished before the enterprise
                        // order-management reset, which also needs production to be on and is
                        // skipped on a rewinder license. The log is flushed first so earlier
                        // entries are written before the reset.
                        if (m_QLinkProductionService.IsInProduction)
                        {
                            m_OrderService.FinishRoll();
                        }

                        if (s_licenseService.IsLicenseFeatureEnabled(Licenses.EnterprisePackage)
                            && !s_licenseService.IsQLinkRewinder()
                            && m_QLinkProductionService.IsInProduction)
                        {
                            log.Info("Resetting OrderManagement");
                            NLog.LogManager.Flush();
                            m_OrderService.Reset();
                            log.Info("Resetted OrderManagement");
                        }
                    });

                    // After the order steps, the background workers are finished, then the async
                    // event queue and the ticket archiver are stopped if they are registered, and
                    // the dynamic windows are closed last.
                    disp.Invoke(FinishBackgroundWorkers);

                    disp.Invoke(() =>
                    {
                        (Services[ServiceType.AsyncEventQueue] as IAsyncEventQueueService)?.Stop();
                    });

                    disp.Invoke(() =>
                    {
                        (Services[ServiceType.TicketArchiver] as ITicketArchiver)?.Stop();
                    });

                    disp.Invoke(FinishDynamicWindows);

                    // The system shutdown is requested only for an exit through the button, with
                    // going to the OS not chosen and no debugger attached.
                    if (tsProductionData.Instance.ExitFromButton && !tsProductionData.Instance.GotoOSOnExit && !Debugger.IsAttached)
                    {
                        ShouldShutdownSystem = true;
                    }
                    else
                    {
                        ShouldShutdownSystem = false;
                    }

                    shouldOnlyClose = true;
                    // The second Close is queued at ApplicationIdle, so it runs only after pending
                    // dispatcher work, and the flag set just before sends it down the plain-close
                    // branch.
                    disp.InvokeAsync(() => this.Close(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                });

                e.Cancel = true;
                return;
            }
            else
            {
                log.Info("Good bye TubeScan main window.");
                LogManager.Flush();
            }
        }

        void OnSettingsWindowClosed(object sender, FormClosedEventArgs e)
        {
            // Detaches everything attached for the settings window, including the registration
            // feed, so the closed window holds no references.
            settingsWindow.FormClosed -= OnSettingsWindowClosed;
            settingsWindow.VisibleChanged -= OnSettingsVisibilityChanged;
            m_RepeatRegistration.RegistrationUpdated -= OnRegistrationUpdated;
        }

        void OnRegistrationUpdated(object sender, RegistrationUpdatedEventArgs e)
        {
            _inv_UpdateRegistrationText(e.Registration, e.FineTuningDelta, e.FineRegistrationPrecision);
        }

        void OnSettingsVisibilityChanged(object sender, EventArgs e)
        {
            // The handler is always removed first and added back only while the window is visible,
            // so at most one subscription exists however often visibility changes.
            m_RepeatRegistration.RegistrationUpdated -= OnRegistrationUpdated;

            if (settingsWindow.Visible)
            {
                m_RepeatRegistration.RegistrationUpdated += OnRegistrationUpdated;
            }
        }

        void OnZoneSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only whole-object zone changes, with a null, empty or blank name, refresh the
            // reference image; single-property changes are ignored here.
            if (string.IsNullOrWhiteSpace(e.PropertyName))
            {
                RefreshReferenceImageInTubeScanMain();
            }
        }

        void OnInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IInspectionSettings.NumberOfParallelFeedsInAlgorithms))
            {
                // The algorithms' feed count follows the setting each time it changes.
                nqAlgorithms.NumberOfFeeds = m_InspectionSettings.NumberOfParallelFeedsInAlgorithms;
            }
        }

        void OnRefreshVDPDebugImageSaverState()
        {
            // Forwards the refresh request to feature control.
            m_featureControl.OnRefreshVDPDebugImageSaver();
        }

        void OnRefreshHistogramPositionRequested()
        {
            // Redraws the reference overlay, which is also where the histogram position is drawn.
            pictureBox_ReferenceImageOverlay.Refresh();
        }

        #endregion - / - Form closing code - / -
    }
}

/*
 * Guides the operator through measuring knife positions from the current web lanes, using a chain
 * of status popups. Initialize resolves its collaborators from the service registry and subscribes
 * to lane-change and ready-for-inspection events. A start request sets the state to InProcess and
 * opens a prompt. Inspection readiness moves it to Ready, which lets the prompt confirm once no
 * lane is too narrow. Confirming shows a summary and then stores the left edges of the lanes plus
 * the right edge of the last lane. Canceling, stopping, or changing lanes after completion resets
 * or ends the state machine.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using NLog;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeResources;

namespace Brilato.Core.Services.Lanes
{
    using System.Collections.Generic;

    public class MeasuredLanesService : IMeasuredLanesService
    {
        /// <summary>
        /// Drives the flow: Idle, then InProcess after a start request, Ready once inspection is
        /// ready, and Done or Canceled at the end. Fault and OnLanePositionChanged compare it by
        /// enum order.
        /// </summary>
        private LaneServiceState m_state;
        /// <summary>
        /// Handle of the open setting-lanes prompt, or MessageHandle.Null when none is tracked.
        /// </summary>
        private MessageHandle m_message;
        private IRollSettings m_RollSettings;
        private IStatusMessageService m_messageService;
        private ILaneService m_LaneService;
        private IDistortionService m_distortion;
        private IUserIOConversionService m_UserConversionService;
        private IReferenceImageService m_ReferenceImageService;
        private IInspectionService m_InspectionService;
        private bool m_UseTrimKnifes;

        public bool Initialized
        {
            get
            {
                // True only once every collaborator resolved to its interface; Initialize
                // subscribes to events only after this holds.
                return m_distortion != null
                    && m_RollSettings != null
                    && m_messageService != null
                    && m_LaneService != null
                    && m_UserConversionService != null
                    && m_ReferenceImageService != null
                    && m_InspectionService != null;
            }
        }

        public ServiceType ServiceType
        {
            get { return ServiceType.MeasuredLaness; }
        }

        public LaneServiceState State
        {
            get { return m_state; }
        }

        public int Fault
        {
            get
            {
                // Faults are reported only for states ordered at or after Done. Earlier states
                // always report 0.
                if (m_state < LaneServiceState.Done)
                    return 0;

                // Bit flags: 1 when distortion is not calibrated, 2 when no reference image is
                // present, 4 when the flow was canceled. Both missing calibration and a cancel
                // give 5.
                int fault = 0;

                if (!m_distortion.Calibrated)
                    fault |= 1;

                if (!m_ReferenceImageService.ReferenceImagePresent)
                    fault |= 2;

                if (m_state == LaneServiceState.Canceled)
                    fault |= 4;

                return fault;
            }
        }

        /// <summary>
        /// Initialized with an empty handler, so raising it needs no null check.
        /// </summary>
        public event Action ReferenceImageRequested = () => { };

        public MeasuredLanesService()
        {
            this.Register();
        }

        private double[] m_acquiredLanes = { };
        [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Is returned")]
        public double[] GetLanes()
        {
            // Returns the stored array itself, not a copy. It stays empty until a confirmation
            // completes.
            return m_acquiredLanes;
        }

        private bool TooNarrow()
        {
            var lanes = m_LaneService.GetWebLanes();
            foreach (var lane in lanes)
            {
                // A single web lane narrower than 14 mm is enough to block confirmation.
                if (lane.WidthMM < 14)
                    return true;
            }
            return false;
        }

        public void Initialize()
        {
            // The early return keeps a second call from subscribing the event handlers twice.
            if (Initialized)
                return;

            m_distortion = ServiceExtensions.Services[ServiceType.Distortion] as IDistortionService;
            m_RollSettings = ServiceExtensions.Settings[SettingsType.RollSetup] as IRollSettings;
            m_messageService = ServiceExtensions.Services[ServiceType.StatusHandling] as IStatusMessageService;
            m_LaneService = ServiceExtensions.Services[ServiceType.LaneHandling] as ILaneService;
            m_UserConversionService = ServiceExtensions.Services[ServiceType.UserIOConversion] as IUserIOConversionService;
            m_ReferenceImageService = ServiceExtensions.Services[ServiceType.ReferenceImage] as IReferenceImageService;
            m_InspectionService = ServiceExtensions.Services[ServiceType.Overview] as IInspectionService;

            if (Initialized)
            {
                m_LaneService.LanesChanged += OnLanePositionChanged;
                m_InspectionService.ReadyForInspection += OnReadyForInspection;
            }
        }

        public void TriggerStartRequest(bool start)
        {
            // Closes any prompt still open before starting over or stopping, so a repeated start
            // does not leave a stale popup.
            if (m_message != MessageHandle.Null)
                m_messageService.CloseMessage(m_message);

            if (start)
            {
                m_state = LaneServiceState.InProcess;
                // Raised before the prompt opens, so subscribers can act on the reference image
                // first.
                ReferenceImageRequested();
                m_message = m_messageService.PopupMessage(UserMessages.ASK_FOR_SETTING_LANES, LanesConfirmed, LanesCanceled, CanConfirm, MessageButtons.All);
            }
            else
            {
                // Stopping discards any earlier measurement.
                m_acquiredLanes = new double[0];
                m_state = LaneServiceState.Idle;
                m_message = MessageHandle.Null;
            }
        }

        /// <summary>
        /// Polled by the message service to enable the confirm button. It also swaps the prompt
        /// text between the narrow-lanes warning and the normal request.
        /// </summary>
        private bool CanConfirm()
        {
            if (m_state != LaneServiceState.Ready)
                return false;

            if (m_message != MessageHandle.Null)
            {
                if (TooNarrow())
                {
                    m_messageService.ChangeMessage(m_message, UserMessages.BOUNDARIES_TOO_NARROW);
                    return false;
                }
                else
                    m_messageService.ChangeMessage(m_message, UserMessages.ASK_FOR_SETTING_LANES);
            }
            return true;
        }

        public void SetTrimKnifes(bool useTrimKnifes)
        {
            m_UseTrimKnifes = useTrimKnifes;
        }

        //  call back function for ask user to confirm knifes
        private void LanesConfirmed()
        {
            // The setting prompt has closed, so the handle is cleared before the confirmation
            // summary is built.
            m_message = MessageHandle.Null;

            var message = new StringBuilder(UserMessages.REALLY_CONFIRM_FASTCUT);
            message.AppendLine().AppendLine();

            var webLanes = m_LaneService.GetWebLanes();

            message.AppendLine(UserMessages.DOUGHTER_ROLL_WIDTH);
            for (int i = 0; i < webLanes.Length; i++)
            {
                // The outer lanes show a trim-knife-off line in place of their widths when trim
                // knives are not used.
                if (i == 0 || i == webLanes.Length - 1)
                {
                    if (!m_UseTrimKnifes)
                    {
                        message.AppendLine(UserMessages.UNKNOWN_TRIM_KNIFE_OFF);
                        continue;
                    }
                }

                string width = m_UserConversionService.MMToUser(webLanes[i].WidthMM);
                string info = $"{width,10} {m_UserConversionService.UserUnitMM}";
                message.AppendLine(info);
            }
            message.AppendLine();
            if (m_UseTrimKnifes)
            {
                message.Append(UserMessages.TRIM_KNIFE);
                // Trim knife positions are the left edge of the first lane and the right edge of
                // the last lane.
                message.Append(" " + FormatWithUnit(webLanes[0].LeftMM) + "; ");
                message.AppendLine(FormatWithUnit(webLanes.Last().RightMM));
                message.AppendLine();
            }
            message.Append(UserMessages.KNIFE);
            // Lists the left edges of lanes 1 up to Length minus 2. With four lanes that is lanes
            // 1 and 2, and the last entry has no trailing semicolon.
            for (int i = 1; i < webLanes.Length - 1; i++)
                message.Append(" " + FormatWithUnit(webLanes[i].LeftMM) + (i == webLanes.Length - 2 ? "" : ";"));

            // Confirming leads to LanesConfirmed2; declining reopens the setting prompt through
            // ContinueWaiting.
            m_messageService.PopupMessage(message.ToString(), () => LanesConfirmed2(), ContinueWaiting);
        }

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private void LanesConfirmed2()
        {
            m_message = MessageHandle.Null;
            if (m_state == LaneServiceState.Ready)
            {
                var webLanes = m_LaneService.GetWebLanes();
                // Stores one value per lane plus the last right edge: three lanes give four knife
                // positions.
                var knives = new List<double>(webLanes.Select(l => l.LeftMM));
                knives.Add(webLanes.Last().RightMM);
                m_acquiredLanes = knives.ToArray();
                log.Info($"Measured {m_acquiredLanes.Length} knifes.");
                m_state = LaneServiceState.Done;
            }
            else if (m_state == LaneServiceState.InProcess)
            {
                // If the state fell back to InProcess before the summary was confirmed, the
                // operator is asked to set the lanes again.
                m_message = m_messageService.PopupMessage(UserMessages.ASK_FOR_SETTING_LANES, LanesConfirmed, LanesCanceled, CanConfirm, MessageButtons.All);
            }
        }

        private void LanesCanceled()
        {
            m_message = MessageHandle.Null;
            // Cancel needs a second confirmation; declining it reopens the setting prompt.
            m_messageService.PopupMessage(UserMessages.REALLY_CANCEL_FASTCUT, ReallyCancel, ContinueWaiting);
        }

        private void ContinueWaiting()
        {
            m_message = m_messageService.PopupMessage(UserMessages.ASK_FOR_SETTING_LANES, LanesConfirmed, LanesCanceled, CanConfirm, MessageButtons.All);
        }

        private void ReallyCancel()
        {
            m_state = LaneServiceState.Canceled;
        }

        private void OnReadyForInspection(object service, ReadyForInspectionEventArgs args)
        {
            // Moves to Ready only from InProcess, so readiness events at other times are ignored.
            if (m_state == LaneServiceState.InProcess && args.Ready)
                m_state = LaneServiceState.Ready;
        }

        private void OnLanePositionChanged(object sender, bool e)
        {
            // Delete the fastcut, if it was changed the fastcut is no longer valid.
            if (m_state > LaneServiceState.Ready)
            {
                m_acquiredLanes = new double[0];
                m_state = LaneServiceState.Idle;
            }
        }

        private string FormatWithUnit(double measure)
        {
            // Converts millimetres to the user's unit and appends that unit's label.
            return m_UserConversionService.MMToUser(measure) + " " + m_UserConversionService.UserUnitMM;
        }
    }
}

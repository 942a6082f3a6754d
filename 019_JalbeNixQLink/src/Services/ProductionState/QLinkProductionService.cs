/*
 * Drives the production state of the QLink workflow and the roll information input window. The
 * service is a state manager that registers itself and starts at NoWorkflow. It then runs a
 * background STA thread with its own WPF dispatcher, which hosts the input window. RenameRoll
 * moves to that thread, builds and shows the window, and a single ManualResetEvent serves as the
 * handshake that releases the calling thread. When the window reports results, the order, article
 * and roll ID are applied according to the flags chosen for that call, and Initialize must have
 * run first because it fetches the settings and services they read.
 */
using Brilato.Core;
using Brilato.Licensing;
using NLog;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Enums.QLink;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern.StateMachine;
using TubeContracts.QLink;
using TubeContracts.QLink.Production;
using TubeResources;
using TubeSystem.Workflow;
using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;

namespace JalbeNix.QLink.Services.ProductionState
{
    public class QLinkProductionService : StateManager<IProductionState>, IInitializableService, IQLinkProductionService
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Empty default handler, so Invoke works with no subscribers.
        /// </summary>
        public event Action<string> PreSetRollID = delegate { };

        private Thread m_Thread;
        private Dispatcher m_WindowDispatcher;
        private bool m_IsLicensed;
        private ILicenseService m_LicenseService;
        private IQLinkSettings m_QLinkSettings;
        private QLinkRollInfoSelectionFlags m_InfoFlags;
        private QLinkInputParserWindow m_QLinkInputParserWindow;
        private IStorageService m_StorageService;
        private IOrderService m_OrderService;
        private IStatusMessageService m_StatusMessageService;
        /// <summary>
        /// Shared by the startup wait and every RenameRoll handoff; it starts unsignalled.
        /// </summary>
        private ManualResetEvent m_DispatcherReadyEvent = new ManualResetEvent(false);

        /// <summary>Constructor</summary>
        public QLinkProductionService()
        {
            this.Register();
            // Registered first, then put into NoWorkflow as the initial state.
            this.Reset(ProductionStates.NoWorkflow);

            m_Thread = new Thread(() => RunDispatcher());
            // WPF windows need a single-threaded apartment thread.
            m_Thread.SetApartmentState(ApartmentState.STA);
            m_Thread.Name = "QLinkProductionService_Thread";
            // A background thread does not keep the process alive at shutdown.
            m_Thread.IsBackground = true;
            m_Thread.Start();
            // Blocks until RunDispatcher has captured m_WindowDispatcher, so later calls never see
            // it unset.
            m_DispatcherReadyEvent.WaitOne();
        }

        #region Implementation of IService

        public ServiceType ServiceType => ServiceType.QLinkProductionService;

        #endregion

        /// <summary>
        /// Explicit interface members forward to the StateManager event, current state and
        /// ChangeState.
        /// </summary>
        event Action<IProductionState, IRollTicketInfo> IQLinkProductionService.StateChanged
        {
            add { this.StateChanged += value; }
            remove { this.StateChanged -= value; }
        }

        IProductionState IQLinkProductionService.CurrentState => this.CurrentState;

        /// <summary>/// Indicates whether the current state is production./// </summary>
        public bool IsInProduction => this.CurrentState == ProductionStates.InProduction;

        /// <summary>Indicates whether production handling is enabled.</summary>
        public bool IsEnabled => m_IsLicensed || m_QLinkSettings.UseProductionWithoutQLink;

        bool IQLinkProductionService.ChangeState(IRollTicketInfo prev)
        {
            return ChangeState(prev);
        }

        public bool TryGetRollIDByUserInput(out string rollID)
        {
            rollID = null;
            var win = new QLinkInputParserWindow(RollInfoInput.CreateEmpty());
            // ShowDialog returns a nullable bool, and null is treated as cancelled.
            if (win.ShowDialog() ?? false)
            {
                // A missing key yields an empty string, so the method returns false both then and
                // for a blank roll ID.
                rollID = win.Results.ContainsKey(nqConst.KeyName_RollID) ? win.Results[nqConst.KeyName_RollID] : String.Empty;
                return !String.IsNullOrWhiteSpace(rollID);
            }
            else
                return false;
        }

        /// <summary>
        /// The ?. call does nothing when no notification service is registered.
        /// </summary>
        public void Notify(ConnectNotificationBase notification)
        {
            (ServiceExtensions.Services[ServiceType.QLinkConnectNotificationService] as IQLinkConnectNotificationService)?.RaiseInspectionEvent(notification);
        }

        private void RunDispatcher()
        {
            // Captured on the new thread, which makes it the window thread.
            m_WindowDispatcher = Dispatcher.CurrentDispatcher;

            // Logging of dispatcher invokes is added only when the LogUIInvokes command-line
            // argument is set.
            if (AuxiliaryFunctions.CommandLineParser.Arguments.Instance["LogUIInvokes"].IsSet)
                new DispatcherInvokeLogger(Dispatcher.CurrentDispatcher, m_Thread.Name);
            // Signalled before Dispatcher.Run, which then processes the queue on this thread until
            // the dispatcher shuts down.
            m_DispatcherReadyEvent.Set();

            Dispatcher.Run();
        }

        public void RenameRoll(bool show, IRollInfoInput rollInfo, QLinkRollInfoSelectionFlags flags)
        {
            if (!m_WindowDispatcher.CheckAccess())
            {
                // Hands the call to the window thread, then waits for the Set inside PrepareWindow
                // or after Show. If the input mode is None or show is false, the Set comes from
                // the branch that skips the window.
                m_WindowDispatcher.InvokeAsync(new Action(() => { RenameRoll(show, rollInfo, flags); }));
                m_DispatcherReadyEvent.WaitOne();
                return;
            }

            // PrepareWindow returns false when show is false or the input mode is None, and the
            // window is then neither built nor shown.
            if (PrepareWindow(show, rollInfo, flags))
            {
                var arg = AuxiliaryFunctions.CommandLineParser.Arguments.Instance["Topmost"];
                // Topmost unless a debugger is attached, and the Topmost argument forces it; for
                // example, a debugger without the argument gives false, while the argument gives
                // true either way.
                m_QLinkInputParserWindow.Topmost = !Debugger.IsAttached || arg.IsSet;
                m_QLinkInputParserWindow.Show();
                // Set then Reset pulses the event: the waiting caller is released and the event is
                // rearmed for the next handoff.
                m_DispatcherReadyEvent.Set();
                m_DispatcherReadyEvent.Reset();
            }
            else
            {
                m_DispatcherReadyEvent.Set();
                m_DispatcherReadyEvent.Reset();
            }
        }

        private bool PrepareWindow(bool show, IRollInfoInput rollInfo, QLinkRollInfoSelectionFlags flags)
        {
            if (show && m_QLinkSettings.RollInfoInputMode != QLinkExpressionInputMode.None)
            {
                // The marshalling branch returns true once the inner overload signals; a call from
                // RenameRoll already runs on the window thread and skips it.
                if (!m_WindowDispatcher.CheckAccess())
                {
                    m_WindowDispatcher.InvokeAsync(new Action(() => { PrepareWindow(rollInfo, flags); }));
                    m_DispatcherReadyEvent.WaitOne();
                    return true;
                }

                PrepareWindow(rollInfo, flags);
                return true;
            }
            return false;
        }

        private void PrepareWindow(IRollInfoInput rollInfo, QLinkRollInfoSelectionFlags flags)
        {
            // Stored so OnRollInformationChanged knows which fields this call may change.
            m_InfoFlags = flags;

            // A window still visible from an earlier call is closed before its reference is
            // replaced.
            if (m_QLinkInputParserWindow != null && m_QLinkInputParserWindow.IsVisible)
                m_QLinkInputParserWindow.Close();

            m_QLinkInputParserWindow = new QLinkInputParserWindow(rollInfo);
            // Subscribed on each new window; this is where results enter the order, article and
            // roll ID handling.
            m_QLinkInputParserWindow.ResultsChanged += OnRollInformationChanged;

            m_DispatcherReadyEvent.Set();
            m_DispatcherReadyEvent.Reset();
        }

        private void OnRollInformationChanged(Dictionary<string, string> rollInfo)
        {
            // The order is switched first, so ChangeArticleID adds its position to the order just
            // selected.
            ChangeOrderID(rollInfo);
            ChangeArticleID(rollInfo);
            ChangeRollID(rollInfo);
            // Cleared afterwards, so further results from the same window change nothing until
            // PrepareWindow stores new flags.
            m_InfoFlags = QLinkRollInfoSelectionFlags.None;
        }

        private void ChangeOrderID(Dictionary<string, string> rollInfo)
        {
            // Needs both the OrderID flag and an OrderID result.
            if (m_InfoFlags.HasFlag(QLinkRollInfoSelectionFlags.OrderID) && rollInfo.Keys.Contains(nqConst.KeyName_OrderID))
            {
                //Do not swith orders at runtime.
                if (IsInProduction && !m_QLinkSettings.AllowOrderSwitchOnRollRenaming)
                {
                    // While in production without AllowOrderSwitchOnRollRenaming, the user is told
                    // and the order stays as it is.
                    nqMessageBox.Show(UserMessages.ORDER_CHANGE_DURING_PRODUCTION, nqMessageBox.nqMessageBoxButton.Ok, true);
                    return;
                }

                string orderID = rollInfo[nqConst.KeyName_OrderID];
                // A failing change is reported to the user and logged, and the article and roll ID
                // steps still run.
                try { m_OrderService.Change(orderID, true); }
                catch (Exception ex)
                {
                    m_StatusMessageService.PopupMessage(string.Format(UserMessages.ORDER_CHANGE_NO_SUCCESS, orderID));
                    log.Warn(ex, "Could not properly change to order {0}", orderID);
                }
            }
        }

        private void ChangeArticleID(Dictionary<string, string> rollInfo)
        {
            // Unlike the order step, a blocked article change returns without a message.
            if (m_InfoFlags.HasFlag(QLinkRollInfoSelectionFlags.ArticleID))
            {
                if (IsInProduction && !m_QLinkSettings.AllowOrderSwitchOnRollRenaming)
                    return;

                // Settings are read from the registry here rather than from m_QLinkSettings.
                var settings = ServiceExtensions.Settings[SettingsType.QLink] as IQLinkSettings;
                string articleID;
                // An ArticleID result is used when present. Without one, the current job name is
                // used only if the input pattern has no ArticleID capture group; otherwise nothing
                // is added.
                if (rollInfo.Keys.Contains(nqConst.KeyName_ArticleID))
                    articleID = rollInfo[nqConst.KeyName_ArticleID];
                else if (!(settings.NamedCaptureGroups.Contains(nqConst.KeyName_ArticleID)))
                    articleID = m_StorageService.CurrentJobName;
                else
                    return;

                // The position goes into whatever order is current after ChangeOrderID.
                m_OrderService.Current.AddPosition(articleID, m_StorageService.CurrentDisplayJobName);
            }
        }

        private void ChangeRollID(Dictionary<string, string> rollInfo)
        {
            if (m_InfoFlags.HasFlag(QLinkRollInfoSelectionFlags.RollID) && rollInfo.Keys.Contains(nqConst.KeyName_RollID))
            {
                // In production with PrenameRolls off, the current roll ticket is renamed at once;
                // otherwise the ID is handed to PreSetRollID subscribers. For example,
                // PrenameRolls on while in production raises the event.
                if (IsInProduction && !m_QLinkSettings.PrenameRolls)
                    m_OrderService.CurrentRollTicket.RollID = rollInfo[nqConst.KeyName_RollID];
                else
                    PreSetRollID.Invoke(rollInfo[nqConst.KeyName_RollID]);
            }
        }

        /// <summary>
        /// True only when all five dependencies were found, so Initialize retries the lookups while
        /// any is still null.
        /// </summary>
        public bool Initialized => m_LicenseService != null
            && m_StorageService != null
            && m_OrderService != null
            && m_StatusMessageService != null
            && m_QLinkSettings != null;

        public void Initialize()
        {
            if (this.Initialized) return;

            // Dependencies come from the service registry; the as casts leave a field null if a
            // service is missing or of another type.
            m_LicenseService = ServiceExtensions.Services[ServiceType.LicenseService] as ILicenseService;
            m_QLinkSettings = ServiceExtensions.Settings[SettingsType.QLink] as IQLinkSettings;
            m_StorageService = ServiceExtensions.Services[ServiceType.StorageService] as IStorageService;
            m_OrderService = ServiceExtensions.Services[ServiceType.OrderService] as IOrderService;
            m_StatusMessageService = ServiceExtensions.Services[ServiceType.StatusMessageService] as IStatusMessageService;

            // Licensed when either the QLink or QLinkRewinder feature is enabled and the install
            // is not a QLink rewinder. For example, QLinkRewinder enabled with IsQLinkRewinder
            // true gives false.
            m_IsLicensed = (m_LicenseService.IsLicenseFeatureEnabled(Licenses.QLink) || m_LicenseService.IsLicenseFeatureEnabled(Licenses.QLinkRewinder))
                && !m_LicenseService.IsQLinkRewinder();
        }

    }
}

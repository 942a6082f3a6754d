/*
 * Shows a non-modal parser window for roll information and applies its parsed key/value results to
 * the order, the article position and the roll ID. ShowNonModal calls PrepareWindow, which refuses
 * when hiding is requested or the input mode is Anything; otherwise it stores the selection flags,
 * closes any visible earlier window and builds a new one wired to ResultsChanged and Closed. Each
 * result dictionary goes through the order, article and roll changes in that order, and each
 * change is gated by its own flag and key. The flags are then cleared, so later results change
 * nothing until PrepareWindow runs again.
 */
using Brilato.Core;
using NLog;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.Linq;
using TubeContracts.Configuration;
using TubeContracts.Enums.QLink;
using TubeContracts.QLink;
using TubeSystem.Workflow;
using AuxiliaryFunctions;

namespace JalbeNix.QLink.Services
{
    /// <summary>
    /// Manage the NON MODAL form for inputs parsing
    /// </summary>
    internal class QLinkRollInfoInputManager
    {
        /// <summary>
        /// Starts with an empty handler, so Invoke works even with no subscribers.
        /// </summary>
        public event Action<bool> DialogClosed = d => { };

        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resolved once per instance; the `as` casts yield null when the registered object does
        /// not implement the interface.
        /// </summary>
        IQLinkProductionService m_QLinkProductionService = ServiceExtensions.Services[ServiceType.QLinkProductionService] as IQLinkProductionService;
        IStorageService m_StorageService = ServiceExtensions.Services[ServiceType.StorageService] as IStorageService;
        IOrderService m_OrderService = ServiceExtensions.Services[ServiceType.OrderService] as IOrderService;
        IStatusMessageService m_StatusMessageService = ServiceExtensions.Services[ServiceType.StatusMessageService] as IStatusMessageService;
        /// <summary>
        /// Set by PrepareWindow and reset to 0 after the first result is handled.
        /// </summary>
        private QLinkRollInfoSelectionFlags m_InfoFlags = 0;

        public void ShowNonModal
            (
            bool show,
            RollInfoInput rollInfo,
            QLinkRollInfoSelectionFlags flags,
            bool configurationEnabled = false
            )
        {

            if (PrepareWindow(show, rollInfo, flags, configurationEnabled))
            {
                // The window is kept above others only when no debugger is attached.
                m_QLinkInputParserWindow.Topmost = !System.Diagnostics.Debugger.IsAttached;
                m_QLinkInputParserWindow.Show();
            }
        }

        private QLinkInputParserWindow m_QLinkInputParserWindow;

        /// <summary>
        /// Setup the Configuration Parser Dialog
        /// </summary>
        /// <param name="show">Control to show or hide the dialog</param>
        private bool PrepareWindow
            (
            bool show,
            RollInfoInput rollInfo,
            QLinkRollInfoSelectionFlags flags,
            bool configurationEnabled = false
            )
        {
            // No window is built and ShowNonModal does nothing; a hide request leaves an open
            // window open.
            if
                (
                (show == false)
                ||
                (m_QLinkConfig.RollInfoInputMode == QLinkExpressionInputMode.Anything)
                )
            {
                return false;
            }

            // Stored only after the early exit, so a refused call keeps the earlier flags.
            m_InfoFlags = flags;

            if
                (
                (m_QLinkInputParserWindow != null)
                &&
                (m_QLinkInputParserWindow.IsVisible == true)
                )
            {
                // The visible old window is closed before the field is replaced, so its Closed
                // handler still reads this old window's InputAccepted.
                m_QLinkInputParserWindow.Close();
            }

            //Setup the dialog for the configuration parser
            m_QLinkInputParserWindow = new QLinkInputParserWindow(configurationEnabled, rollInfo);
            m_QLinkInputParserWindow.ResultsChanged += OnRollInformationChanged;
            m_QLinkInputParserWindow.Closed += QLinkInputParserWindow_Closed;
            return true;
        }

        /// <summary>
        /// Notify listeners after closing
        /// </summary>
        private void QLinkInputParserWindow_Closed(object sender, EventArgs e)
        {
            DialogClosed.Invoke(m_QLinkInputParserWindow.InputAccepted);
        }

        /// <summary>
        /// Delegate function for changing information
        /// </summary>
        private void OnRollInformationChanged(Dictionary<string, string> rollInfo)
        {
            // Order runs first, so ChangeArticleID reads m_OrderService.Current after any order
            // switch.
            ChangeOrderID(rollInfo);

            ChangeArticleID(rollInfo);

            ChangeRollID(rollInfo);

            // Clears every selection, so one parsed result is applied at most once per prepared
            // window.
            m_InfoFlags = 0;
        }

        /// <summary>
        /// OrderID change
        /// </summary>
        private void ChangeOrderID(Dictionary<string, string> rollInfo)
        {
            // Both flag and key are needed: with only the Article flag set, a dictionary holding
            // an OrderID changes no order.
            if
                 (
                 ((m_InfoFlags & QLinkRollInfoSelectionFlags.OrderID) != 0)
                 &&
                 (rollInfo.Keys.Contains(nqConst.KeyName_OrderID))
                 )
            {
                //Switch order only when there is no production or production order switching is allowed
                if
                    (
                    (m_QLinkProductionService.IsInProduction == true)
                    &&
                    (m_QLinkConfig.AllowOrderSwitchOnRollRenaming == false)
                    )
                {
                    // Running production without order switching allowed blocks the change and
                    // tells the user.
                    nqMessageBox.Show(TubeResources.UserMessages.ORDER_CHANGE_DURING_PRODUCTION,
                        nqMessageBox.nqMessageBoxButton.OK, true);
                    return;
                }

                string orderName = rollInfo[nqConst.KeyName_OrderID];
                try
                {
                    // A failure is shown as a popup and logged as a warning rather than thrown, so
                    // the article and roll steps still run.
                    m_OrderService.Change(orderName, true);
                }
                catch (Exception ex)
                {
                    m_StatusMessageService.PopupMessage(string.Format(TubeResources.UserMessages.ORDER_CHANGE_NO_SUCCESS, orderName));
                    log.Warn(ex, "Could not properly change to order {0}", orderName);
                }
            }
        }

        /// <summary>
        /// ArticleID change
        /// </summary>
        private void ChangeArticleID(Dictionary<string, string> rollInfo)
        {
            if
                 (
                 ((m_InfoFlags & QLinkRollInfoSelectionFlags.Article) != 0)
                 &&
                 (rollInfo.Keys.Contains(nqConst.KeyName_ArticleID))
                 )
            {
                //Add position only when there is no production or production order switching is allowed
                if
                    (
                    (m_QLinkProductionService.IsInProduction == true)
                    &&
                    (m_QLinkConfig.AllowOrderSwitchOnRollRenaming == false)
                    )
                {
                    // Same production gate as the order change, but this one skips silently
                    // without a message.
                    return;
                }

                //Add Position from input
                m_OrderService.Current.AddPosition(rollInfo[nqConst.KeyName_ArticleID],
                    m_StorageService.CurrentDisplayJobName);
            }
        }

        /// <summary>
        /// RollID change
        /// </summary>
        private void ChangeRollID(Dictionary<string, string> rollInfo)
        {
            if
                 (
                 ((m_InfoFlags & QLinkRollInfoSelectionFlags.RollID) != 0)
                 &&
                 (rollInfo.Keys.Contains(nqConst.KeyName_RollID))
                 )
            {
                //Set roll ID on the current roll ticket when prenaming is not allowed during production
                if
                    (
                    (m_QLinkProductionService.IsInProduction == true)
                    &&
                    (m_QLinkConfig.PrenameRolls == false)
                    )
                {
                    //Set current Ticket Info on order service
                    m_OrderService.CurrentRollTicket.RollID = rollInfo[nqConst.KeyName_RollID];
                    // While producing with prenaming off, only the current ticket gets the ID and
                    // the next roll stays untouched.
                    return;
                }
                //Change in next roll only
                m_OrderService.NextRoll.RollID = rollInfo[nqConst.KeyName_RollID];
            }
        }

        /// <summary>
        /// Looked up on every access, so a changed settings entry is picked up without recreating
        /// the manager.
        /// </summary>
        private IQLinkSettings m_QLinkConfig => ServiceExtensions.Settings[SettingsType.QLink] as IQLinkSettings;
    }
}

using Brilato.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using JalbeNix.ServiceRegistry;


using TubeContracts;
using TubeContracts.QLink;
using TubeContracts.Enums.QLink;
using TubeSystem.Workflow;


using AuxiliaryFunctions;

using NLog;
using Brilato.Core.SystemSettings.QLink;
using TubeWpfControls.Utilities;
using TubeResources;

namespace JalbeNix.QLink.Services
{
  /// <summary>
  /// Collects roll, order and article details from the operator and passes them on to the order,
  /// storage and production-state services. Initialize must run before RenameRoll, since the
  /// handlers dereference the services it fetches.
  /// </summary>
  public class QLinkRollManagementService : IQLinkRollManagementService, IInitializableService
  {
    #region Members
    /// <summary>
    /// Initialized with an empty handler so the event is never null unless a subscriber removes the
    /// last handler; the null-conditional invoke still guards that case.
    /// </summary>
    public event Action<string> LoadRoll = new Action<string>(d => { });
    // Flags to indicate which information is requested
    private QLinkRollInfoSelectionFlags m_InfoFlags;
    // View Model for Parser Dialogs
    private QLinkInputParserWindow m_QLinkInputParserWindow;

    // Services & Settings
    private IQLinkSettings m_QLinkConfig;
    private IStorageService m_StorageService;
    private IOrderManagementService m_OrderManagementService;
    private IProductionStateService m_ProductionStateService;
    #endregion

    #region ctor
    /// <summary>
    /// Constructor
    /// </summary>
    public QLinkRollManagementService()
    {
      ServiceExtensions.Register(this);
    }
    #endregion // ctor

    #region QLinkRollManagementService members
    /// <summary>
    /// Opens up a dialog to get the RollID of a loaded roll from user
    /// </summary>
    public void GetRollID()
    {
      // Uses its own local window, not m_QLinkInputParserWindow, so it neither closes nor replaces
      // a pending rename dialog.
      var parserWindow = new QLinkInputParserWindow(false, RollInfoInput.CreateEmpty());
      // Show the window modally
      var showDialog = parserWindow.ShowDialog();
      // ShowDialog returns a nullable bool; only an explicit true counts as confirmation, so
      // cancel or close never loads a roll.
      if (showDialog != null && (bool)showDialog)
      {
        // Get the Roll ID from the dialog
        string rollID = ((parserWindow.Results.ContainsKey(nqConst.KeyName_RollID)) ? parserWindow.Results[nqConst.KeyName_RollID] : string.Empty);
        // Invoke the event for loading the roll with the gathered ID
        LoadRoll?.Invoke(rollID);
      }
    }

    /// <summary>
    ///  Renames the current roll, keeping track of the elapsed time.
    /// </summary>
    public void RenameRoll(bool show, IRollInfoInput rollInfo, QLinkRollInfoSelectionFlags flags)
    {
      // Only create the dialog if desired
      if (PrepareWindow(show, rollInfo, flags))
      {
        bool debug = System.Diagnostics.Debugger.IsAttached;
        // Show non-topmost if debugger is attached, except if otherwise requested via debug-args
        CommandLineParser.IArgument arg = CommandLineParser.Arguments.Instance["Topmost"];
        // Topmost is dropped only while a debugger is attached and the "Topmost" argument is not
        // set, so a dialog cannot cover the debugger by default.
        m_QLinkInputParserWindow.Topmost = !debug || arg.IsSet;
        // Shown modelessly; the results come back later through ResultsChanged, which is why the
        // flags are stored in a field instead of being passed along.
        m_QLinkInputParserWindow.Show();
      }
    }

    /// <summary>
    /// Prepares the input parser window for showing depending on the requested infos.
    /// </summary>
    /// <param name="show">If true, the window should be visible. </param>
    /// <param name="rollInfo">The current input data.</param>
    /// <param name="flags">Bit-flags indicating which info are requested.</param>
    /// <returns></returns>
    private bool PrepareWindow(bool show, IRollInfoInput rollInfo, QLinkRollInfoSelectionFlags flags)
    {
      // With input mode NONE no dialog is created, and the requested flags are not stored either.
      if (show == false ||
        m_QLinkConfig.RollInfoInputMode == QLinkExpressionInputMode.NONE)
        return false;
      // Flags are set before the new window exists so the handler works with this request's flags
      // and not an older one's.
      m_InfoFlags = flags;
      // Only one rename dialog is kept. A visible older one is closed first, but it stays
      // subscribed to ResultsChanged.
      if (m_QLinkInputParserWindow != null && m_QLinkInputParserWindow.IsVisible) m_QLinkInputParserWindow.Close();
      m_QLinkInputParserWindow = new QLinkInputParserWindow(false, rollInfo);
      m_QLinkInputParserWindow.ResultsChanged += OnRollInformationChanged;
      return true; // return true only if dialog will be shown, false otherwise!
    }

    /// <summary>
    /// Pass user entered information to services (only unknown ones according to flags) and cleanup when finished.
    /// </summary>
    /// <param name="rollInfo">Data Collection containing rollinformation.</param>
    private void OnRollInformationChanged(Dictionary<string, string> rollInfo)
    {
      // Order before article: the article position is added to whatever Current is after a
      // possible order switch.
      ChangeOrderID(rollInfo);
      ChangeArticleID(rollInfo);
      ChangeRollID(rollInfo);
      // Reset the flags
      m_InfoFlags = QLinkRollInfoSelectionFlags.NONE;
    }

    /// <summary>
    /// Changes the order on user request using order management service.
    /// </summary>
    /// <param name="rollInfo">Data Collection containing rollinformation.</param>
    private void ChangeOrderID(Dictionary<string, string> rollInfo)
    {
      // The order switch needs both the ORDER flag and an entered order ID; during production it
      // is blocked unless the settings allow switching on renaming.
      if (m_InfoFlags.HasFlag(QLinkRollInfoSelectionFlags.ORDER) && rollInfo.Keys.Contains(nqConst.KeyName_OrderID))
      {
        // Check for production state to display a warning that this would interrupt production
        if (m_ProductionStateService.IsInProduction && !m_QLinkConfig.AllowOrderSwitchOnRollRenaming)
        {
          nqMessageBox.Show(UserMessages.ORDER_CHANGE_DURING_PRODUCTION, nqMessageBox.nqMessageBoxButton.OK, true);
          return;
        }
        string orderID = rollInfo[nqConst.KeyName_OrderID];
        try
        {
          // A failed switch is reported and logged, but processing goes on, so the article and
          // roll steps still run for the previous order.
          m_OrderManagementService.Change(orderID, true);
        }
        catch (Exception ex)
        {
          InteractionWindow.Show(string.Format(UserMessages.ORDER_CHANGE_NO_SUCCESS, orderID));
          log.Warn(ex, "Could not properly change to order {0}", orderID);
        }
      }
    }

    /// <summary>
    /// Changes the article in the order according to user information.
    /// </summary>
    /// <param name="rollInfo">Data Collection containing rollinformation.</param>
    private void ChangeArticleID(Dictionary<string, string> rollInfo)
    {
      // Unlike the order step, this skips silently in production and shows no message.
      if (m_InfoFlags.HasFlag(QLinkRollInfoSelectionFlags.ARTICLE))
      {
        // Check for production state affecting the order
        if (m_ProductionStateService.IsInProduction && !m_QLinkConfig.AllowOrderSwitchOnRollRenaming) return;

        Brilato.Core.SystemSettings.QLink.IQLinkSettings qlinkSettings = ServiceExtensions.Settings[SettingsType.QLINK] as Brilato.Core.SystemSettings.QLink.IQLinkSettings;
        // Use either the article number in the input data, the name of the current job or just continue with the next job as-is.
        string rawArticleID;
        // An entered article ID is preferred. If ArticleID is not one of the configured capture
        // groups, the current job name is used instead. If it is configured but was not entered,
        // the order is left as it is.
        if (rollInfo.Keys.Contains(nqConst.KeyName_ArticleID)) rawArticleID = rollInfo[nqConst.KeyName_ArticleID];
        else if (!qlinkSettings.NamedCaptureGroups.Contains(nqConst.KeyName_ArticleID)) rawArticleID = m_StorageService.CurrentJobName;
        else return; // Nothing to do here (don't change the article in the order)
        m_OrderManagementService.Current.AddPosition(rawArticleID, m_StorageService.CurrentDisplayJobName);
      }
    }


    /// <summary>
    /// Changes the rollID (or prename the next roll, respectively)
    /// </summary>
    /// <param name="rollInfo">Data Collection containing rollinformation.</param>
    private void ChangeRollID(Dictionary<string, string> rollInfo)
    {
      // Renaming the current roll directly happens only in production with prenaming off; in every
      // other case the ID is assigned to the next roll.
      if (m_InfoFlags.HasFlag(QLinkRollInfoSelectionFlags.ROLL) && rollInfo.Keys.Contains(nqConst.KeyName_RollID))
      {
        // Rename the current roll when in production and prenaming is disabled in the settings
        if (m_ProductionStateService.IsInProduction && !m_QLinkConfig.PrenameRolls)
        {
          tsProductionData.Instance.CurrentRollTicket.RollID = rollInfo[nqConst.KeyName_RollID];
          return;
        }
        // Otherwise prename the next roll
        m_OrderManagementService.NextRoll.RollID = rollInfo[nqConst.KeyName_RollID];
      }
    }
    #endregion // QLinkRollManagementService members

    #region IQLinkRollManagementService members
    /// <summary>
    /// Specifies the enum value for this service.
    /// </summary>
    public ServiceType ServiceType => ServiceType.QLINK_ROLL_MANAGEMENT;

    /// <summary>
    /// States if the service has been completely initialized.
    /// </summary>
    public bool Initialized => m_QLinkConfig != null && m_ProductionStateService != null && m_StorageService != null && m_OrderManagementService != null;

    /// <summary>
    /// Method needed for doing initialization tasks.
    /// </summary>
    public void Initialize()
    {      
      // Repeated calls are no-ops once all four dependencies resolve; a failed cast leaves a field
      // null, so a later call tries again.
      if (Initialized) return;
      // Get the services necessary for retrieving information
      m_QLinkConfig = ServiceExtensions.Settings[SettingsType.QLINK] as Brilato.Core.SystemSettings.QLink.IQLinkSettings;
      m_ProductionStateService = ServiceExtensions.Services[ServiceType.QLINK_PRODUCTION_STATE_MANAGEMENT] as IProductionStateService;
      m_StorageService = ServiceExtensions.Services[ServiceType.STORAGE] as IStorageService;
      m_OrderManagementService = ServiceExtensions.Services[ServiceType.ORDERS] as IOrderManagementService;
    }
    #endregion IQLinkRollManagementService members

    #region Logging
    private static Logger log = LogManager.GetCurrentClassLogger();
    #endregion // Logging

  }
}

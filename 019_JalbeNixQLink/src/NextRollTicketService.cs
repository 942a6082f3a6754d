/*
 * Holds the roll ID, description and inspection machine name to use for the next roll ticket, and
 * builds new RollTicket objects from them. Initialize must run first: it fetches the production
 * service and, only when that service and the extension settings both exist, subscribes to roll
 * ticket changes, production state changes and preset roll ID events. When a ticket's RollID
 * changes or UpdateNextRollInfo is called, the service tries to derive the next ID by incrementing
 * the trailing number of the current one, and clears all three values if it cannot. Entering
 * MakeReady also clears them. While in production, GenerateNextRollTicket keeps building tickets
 * until a writer can be registered on the roll's user list.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.QLink;
using TubeContracts.QLink.Production;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;
using AuxiliaryFunctions;
using JalbeNix.QLink.Services;
using Brilato.Licensing;
using JalbeNix.ServiceRegistry;
using TubeSystem.Workflow.NetCounters;

namespace JalbeNix.QLink
{
    public class NextRollTicketService : INextRollService
    {
        /// <summary>
        /// Set in Initialize to true when any enabled extension name contains "Workflow" or
        /// "HotFolder"; while true, CanAutoSet is false and the next ID is never derived
        /// automatically.
        /// </summary>
        private bool m_QLinkInterfaceEnbaled;
        private IQLinkProductionService m_QLinkProductionService;

        public NextRollTicketService()
        {
            this.Register();
        }

        public string RollID { get; private set; }
        public string RollDescription { get; private set; }
        public string InspectionMachineName { get; private set; }
        private static bool TextInputEnabled => QLinkSettings.RollInfoInputMode == QLinkExpressionInputMode.TextInput;
        /// <summary>
        /// A whitespace-only RollID counts as not set.
        /// </summary>
        public bool IsSet => !string.IsNullOrWhiteSpace(RollID);
        /// <summary>
        /// Reads the production service assigned in Initialize, so this is only usable after
        /// Initialize has succeeded.
        /// </summary>
        public bool CanAutoSet => m_QLinkProductionService.IsInProduction && !m_QLinkInterfaceEnbaled;

        public ServiceType ServiceType => ServiceType.NextRollTicketService;
        public bool Initialized { get; private set; }

        public void Reset()
        {
            string empty;

            // Clears all three values to the empty string, which makes IsSet false.
            RollDescription = 
            InspectionMachineName =
            RollID = empty = string.Empty;
        }

        public TubeContracts.QLink.IRollTicket GenerateNextRollTicket(TubeSystem.Workflow.NetCounters.IOrder currentOrder, string root)
        {
            var isInProduction = m_QLinkProductionService.IsInProduction;
            RollTicket roll;
            RollUserList rollUserList = null;

            var roll_id = RollID;
            // The "-" value is passed on as is only when the configured input group names include
            // "RollID" (compared case-insensitively); otherwise the ticket gets an empty ID.
            if (roll_id == "-")
            {
                if (!QLinkSettings.InputGroupNames.Any(x => x.Equals("RollID", StringComparison.OrdinalIgnoreCase)))
                {
                    roll_id = string.Empty;
                }
            }

            // Outside production the body runs once. In production a fresh ticket and user list
            // are built on each pass until RegisterWriter returns true.
            do
            {
                // A blank inspection machine name falls back to the configured press name.
                string machineName = string.IsNullOrWhiteSpace(InspectionMachineName) ? QLinkSettings.PressName : InspectionMachineName;

                roll = new RollTicket(LicenseService.LicenseSystemSN,
                                            machineName, 
                                            isInProduction,
                                            currentOrder, 
                                            roll_id, 
                                            root, 
                                            System.IO.Path.Combine(AuxiliaryFunctions.IO.Directories.PathOrders, AuxiliaryFunctions.IO.Directories.PathTicketQueueProduction), 
                                            StorageService.CurrentDisplayJobName);
                roll.UpdateRepeatConfig();
                if (isInProduction)
                {
                    rollUserList = new RollUserList(roll);
                }
            } while (isInProduction && !rollUserList.RegisterWriter("TubeScanRollCreator", 3000));

            if (isInProduction)
            {
                // The operator is the first recent operator, or null when that list is empty.
                string operatorName = PdfReportSettings.RecentOperators.ElementAtOrDefault(0);

                roll.CountNotInsepctedAsBad = RollCounterSettings.CountNotInspectedAsDefect;
                roll.Operator = operatorName;
            }

            return roll;
        }

        private void OnRollTicketChanged(RollTicket roll, string propertyName)
        {
            // Only RollID changes drive the next-roll values; every other property change is
            // ignored.
            if (propertyName != nameof(IRollTicketInfo.RollID))
            {
                return;
            }

            // Short-circuit order matters: TryAutoSet only runs when auto-setting is allowed, and
            // any failure clears the stored values.
            if (!CanAutoSet || !TryAutoSet(roll))
            {
                Reset();
            }
        }

        public void Set(ServiceRegistry.NameRollRequest request)
        {
            RollID = request.RollID;
            RollDescription = request.RollDescription;
            InspectionMachineName = request.InspectionMachineName;
        }

        private bool TryAutoSet(TubeContracts.QLink.IRollTicket roll)
        {
            // The machine name is copied before parsing, so it changes even when parsing fails;
            // the caller then resets it.
            InspectionMachineName = roll.InspectionMachineName;

            // A ticket with a blank RollID falls back to the currently stored RollID.
            var roll_id = string.IsNullOrWhiteSpace(roll.RollID) ? RollID : roll.RollID;

            if (TryParseRollInfoFromRollID(roll_id, out var rollInfo))
            {
                // Example: "ROLL-007" parses to prefix "ROLL-" and number 7, giving "ROLL-8";
                // leading zeros of the number are not kept.
                RollID = $"{rollInfo.prefix}{(rollInfo.rollNumber + 1).ToString()}";
                return true;
            }

            return false;
        }

        public void Set(string rollID)
        {
            RollID = rollID;
        }

        public bool TryParseRollInfoFromRollID(string rollID, out (string prefix, int rollNumber) rollInfo)
        {
            // On failure the out value is (null, -1).
            rollInfo = (null, -1);
            // The greedy prefix runs up to the last non-word character or underscore that is
            // followed only by digits to the end. "A_12" gives ("A_", 12), "R-1-23" gives ("R-1-",
            // 23), and "ROLL12" fails for lack of a separator. Digit runs too large for int make
            // int.TryParse fail, and a null rollID makes Regex.Match throw ArgumentNullException.
            var idGrouper = new Regex(@"(?<Prefix>.+(\W|_))(?<RollNumber>\d+$)");
            var match = idGrouper.Match(rollID);
            if (match.Success && int.TryParse(match.Groups["RollNumber"].Value, out var rollNumber))
            {
                rollInfo = (match.Groups["Prefix"].Value, rollNumber);

                return true;
            }
            return false;
        }

        public void Initialize()
        {
            // Repeated calls after success do nothing, so handlers are never subscribed twice.
            if (Initialized)
            {
                return;
            }
            m_QLinkProductionService = ServiceExtensions.Services[ServiceType.QlinkProductionService] as IQLinkProductionService;

            // If either the extension settings or the production service is missing, Initialized
            // stays false and nothing is subscribed, so a later call tries again.
            if (ServiceExtensions.Settings[SettingsType.ExtensionSettings] is Brilato.Core.ExtensionManager.ExtensionSettings extSettings && m_QLinkProductionService != null)
            {
                m_QLinkInterfaceEnbaled = extSettings.EnabledExtensions.Any(s => s.Contains("Workflow") || s.Contains("HotFolder"));
                Reset();
                RollTicket.RollTicketChanged += OnRollTicketChanged;
                m_QLinkProductionService.StateChanged += OnProductionStateChanged;
                m_QLinkProductionService.PreSetRollID += OnPreSetRollID;
                Initialized = true;
            }
        }

        /// <summary>
        /// A preset ID from the production service replaces RollID directly, without parsing.
        /// </summary>
        private void OnPreSetRollID(string obj)
        {
            RollID = obj;
        }

        public void UpdateNextRollInfo(TubeContracts.QLink.IRollTicket newRoll)
        {
            // Same rule as the RollID change handler, applied to a ticket passed in by the caller.
            if (!CanAutoSet || !TryAutoSet(newRoll))
            {
                Reset();
            }
        }

        private void OnProductionStateChanged(IProductionState obj, IRollTicketInfo info)
        {
            // Entering MakeReady discards any pending next-roll values.
            if (obj == JalbeNix.QLink.Services.ProductionState.ProductionStates.MakeReady)
            {
                Reset();
            }
        }

        /// <summary>
        /// Each of these is looked up on every access; the as casts yield null when the registry
        /// entry is missing or of another type.
        /// </summary>
        private static IQLinkSettings QLinkSettings => ServiceExtensions.Settings[SettingsType.QLink] as IQLinkSettings;
        private static IRollCounterSettings RollCounterSettings => ServiceExtensions.Settings[SettingsType.RollCounter] as IRollCounterSettings;
        private static IPdfReportSettings PdfReportSettings => ServiceExtensions.Settings[SettingsType.PdfReport] as IPdfReportSettings;
        private static ILicenseService LicenseService => ServiceExtensions.Services[ServiceType.LicenseService] as ILicenseService;
        private static IStorageService StorageService => ServiceExtensions.Services[ServiceType.StorageService] as IStorageService;
    }
}

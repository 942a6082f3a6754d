/*
 * Keeps the roll ID, description and inspection machine name proposed for the next roll. Values
 * come either from Set(NameRollRequest), which blocks automatic updates, or from AutoSet, which
 * takes the current roll ID and increments its trailing number. Initialize subscribes to
 * roll-ticket, production-state and roll-change events only when extension settings are present.
 * Entering MakeReady clears the proposal. A production roll change also clears it when the values
 * were set externally, which re-enables automatic updates.
 */
using TubeContracts.Configuration;
using JalbeNix.ServiceRegistry;
using System;
using System.Text.RegularExpressions;
using TubeSystem.Objects.Orders;
using TubeSystem.StateManager;
using TubeSystem.StateManager.Production;
using TubeSystem.Workflow;
using TubeContracts.Inspection;
using static JalbeNix.ServiceRegistry.ServiceExtensions;


namespace TubeScan
{
	class NextRollTicketService : IInitializableService, INextRollService
	{
		#region - Members -

		private String m_RollID;
		private String m_RollDescription;
		private String m_InspectionMachineName;
		/// <summary>
		/// While true, roll changes do not overwrite the proposal; only Reset clears it.
		/// </summary>
		private Boolean m_SetByQLinkInterface;

		#endregion

		#region - ctor -

		public NextRollTicketService()
		{
			this.Register();
		}
		#endregion

		#region - Properties -

        /// <summary>
        /// The fields are null until Reset or Set assigns them.
        /// </summary>
        public ValueTuple<String, String, String> Next => new ValueTuple<String, String, String>(this.m_RollID, this.m_RollDescription, this.m_InspectionMachineName);
		/// <summary>
		/// False for a null, empty or whitespace-only ID.
		/// </summary>
		public Boolean IsSet => !String.IsNullOrWhiteSpace(this.m_RollID);

		public Boolean CanAutoSet => !this.m_SetByQLinkInterface;

		public ServiceType ServiceType => ServiceType.NextRollService;
		#endregion

		#region - Methods -

		public void Reset()
		{
			this.m_RollID = this.m_RollDescription = this.m_InspectionMachineName = String.Empty;
			this.m_SetByQLinkInterface = false;
		}
		
        void OnRollTicketChanged(RollTicket roll, String propertyName)
        {
            // Only changes to the RollID property trigger an automatic update.
            if (propertyName == "RollID" && CanAutoSet)
            {
                this.AutoSet(roll);
            }
        }

		public void Set(NameRollRequest request)
		{
			this.m_RollID = request.RollID;
			this.m_RollDescription = request.RollDescription;
			this.m_InspectionMachineName = request.InspectionMachineName;
			// Blocks automatic updates until the next Reset.
			this.m_SetByQLinkInterface = true;
		}
		
		private void AutoSet(IRollTicket roll)
		{
            // Falls back to the stored ID when the roll carries none.
            var rollID = String.IsNullOrWhiteSpace(roll.RollID) ? this.m_RollID : roll.RollID;
            
            if (TryParseRollInfoFromRollID(rollID, out var rollArgs))
            {
                // Example: "AB.12-7" becomes "AB.12-8". An ID that does not match keeps the
                // previous m_RollID, but the machine name is still copied from the roll.
                m_RollID = $"{rollArgs.firstArg}.{rollArgs.secondArg}-{(rollArgs.thirdArg+1).ToString()}";
            }
            this.m_InspectionMachineName = roll.InspectionMachineName;
		}

		public void Set(String rollID)
		{
			// Leaves m_SetByQLinkInterface as it is, so automatic updates stay possible after this
			// call.
			this.m_RollID = rollID;
		}

        public Boolean TryParseRollInfoFromRollID(string rollID, out (string firstArg, string secondArg, int thirdArg) rollInfo)
        {
            rollInfo = (null, null, -1);
            // Expects word characters, a dot, word characters, a hyphen and trailing digits. A
            // digit run too large for Int32 fails TryParse and returns false, and a null rollID
            // makes Regex.Match throw ArgumentNullException.
            var regex = new Regex(@"(^[\w]+)\.([\w]+)\-(\d+$)");
            var match = regex.Match(rollID);

            if (match.Success && match.Groups.Count >= 4 && Int32.TryParse(match.Groups[3].Value, out var third))
            {
                rollInfo = (match.Groups[1].Value, match.Groups[2].Value, third);
                return true;
            }
            return false;
        }

		public Boolean Initialized { get; private set; } = false;

		public void Initialize()
		{
			if (this.Initialized)
				return;

            // Without extension settings, nothing is subscribed and Initialized stays false, so a
            // later call tries again.
            if (Settings[SettingsType.Extension] is Brilato.Core.ExtensionManager.ExtensionSettings)
			{
				// Reset runs before subscribing, so handlers see empty strings rather than null
				// fields.
				this.Reset();

				RollTicket.RollTicketChanged += OnRollTicketChanged;
				TubeSystem.StateManager.StateManager<ProductionState, IProductionState>.Instance.StateChanged += OnProductionStateChanged;
				Brilato.Core.tsProductionData.RollChange += this.OnRollChange;

				this.Initialized = true;
			}
		}

        void OnRollChange(RollTicket newRoll, Boolean isInProdution)
		{
			// Roll changes outside production are ignored.
			if (!isInProdution)
				return;

            if (CanAutoSet)
            {
                this.AutoSet(newRoll);
            }
            else
            {
                // An externally set proposal is discarded on a production roll change, which also
                // re-enables automatic updates.
                this.Reset();
            }
		}

        void OnProductionStateChanged(IProductionState obj)
        {
            if (obj == ProductionStates.MakeReady)
                this.Reset();
        }

		#endregion
	}
}

/*
 * Converts a roll ticket and its net counter into a connect roll. The ticket supplies identity and
 * state, and the counter supplies label and repeat counts. The state is mapped case by case onto
 * the connect enum. A missing counter leaves every count unassigned and logs a warning.
 */
using NLog;
using JalbeNix.ServiceRegistry;
using TubeContracts.QLink;
using TubeSystem.Workflow.NetCounters;
using RollState = TubeSystem.Objects.Orders.RollState;

namespace Brilato.Core.Services.QLinkConnect
{
    public class ConnectRoll : ConnectRollBase
    {
        static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public ConnectRoll(RollNetCounter counter, IRollTicket ticket)
        {
            if (ticket == null)
                throw new System.ArgumentNullException("ticket");

            this.RollID = ticket.RollID;
            this.RollDescription = ticket.RollDescription;

            // Each roll state maps to the connect state of the same name, and any value not listed
            // falls back to NONE.
            switch (ticket.State)
            {
                case RollState.NONE:
                    this.State = ConnectRollState.NONE;
                    break;
                case RollState.ACTIVE:
                    this.State = ConnectRollState.ACTIVE;
                    break;
                case RollState.IN_USE:
                    this.State = ConnectRollState.IN_USE;
                    break;
                case RollState.COMPLETE:
                    this.State = ConnectRollState.COMPLETE;
                    break;
                case RollState.SUSPENDED:
                    this.State = ConnectRollState.SUSPENDED;
                    break;
                case RollState.BACKUP:
                    this.State = ConnectRollState.BACKUP;
                    break;
                case RollState.DELETED:
                    this.State = ConnectRollState.DELETED;
                    break;
                default:
                    this.State = ConnectRollState.NONE;
                    break;
            }

            if (counter != null)
            {
                this.GoodLabelCount = counter.NettoLabelCounter;
                this.NotInspectedLabelCount = counter.InspectionDisabledLabelCounter;
                this.TotalLabelCount = counter.TotalLabels;
                // Bad counts are derived rather than read, so a total of 1000 with 950 good gives
                // 50 bad. Not-inspected counts are read separately and are not subtracted here.
                this.BadLabelCount = this.TotalLabelCount - this.GoodLabelCount;

                this.TotalRepeatCount = counter.TotalRepeatCounter;
                this.GoodRepeatCount = counter.NettoRepeatCounter;
                this.BadRepeatCount = this.TotalRepeatCount - this.GoodRepeatCount;
                this.NotInspectedRepeatCount = counter.InspectionDisabledRepeatCounter;

            }
            else
            {
                // No count property is assigned on this path, so each keeps the value the base
                // class starts it with.
                logger.Warn("Counters are set to 0 because roll counter is null");
            }
        }
    }
}

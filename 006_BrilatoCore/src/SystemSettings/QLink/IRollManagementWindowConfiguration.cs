/*
 * A view for a roll management window: ticket sources, job info, the loaded roll and QLink input
 * expression values. Only LoadInverted can be written.
 */
using TubeSystem.Workflow.DirectoryQueues;
using TubeSystem.Workflow;
using TubeSystem.Objects.Orders;
using TubeContracts.QLink;

namespace Brilato.Core.SystemSettings.QLink
{
    public interface IRollManagementWindowConfiguration
    {
        bool LoadInverted { get; set; }
        RollTicketSources RollTicketSources { get; }
        ProductionInfo JobInfo { get; }
        RollTicket LoadedRoll { get; }

        string InputExpression { get; }
        string[] NamedGroups { get; }
        QLinkExpressionInputMode RollInfoInputMode { get; }
    }
}

/*
 * Contract for rewinder settings on top of the roll-map colour configuration: workflow offsets,
 * each with a _lines counterpart, ticket source infos and a placement-change event. Dispose is
 * declared here directly, not through IDisposable.
 */
using System;
using System.Collections.Generic;
using TubeContracts.Configuration;
using TubeSystem.Workflow;

namespace Brilato.Core.SystemSettings.QLink
{
    public interface IRewinderConfiguration : IRollMapColorsConfiguration
    {
        event Action PlacementPositionChanged;

        bool LoadRollInverted { get; }
        Int32 RetroSpectRatio { get; }
        List<RollTicketSourceInfo> SourceInfos { get; }
        Int64 WorkflowDefectOffset { get; }
        Int64 WorkflowDefectOffset_lines { get; }
        Int64 WorkflowToWasteOffset { get; }
        Int64 WorkflowToWasteOffset_lines { get; }
        double AdditionalSignalEnqueuingOffset { get; }

        void Dispose();
    }
}

/*
 * Pharma-mode contract exposing state, rewind start and stop events, roll map resets and
 * per-repeat accept decisions.
 */
using System;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Pattern;

namespace JalbeNix.ServiceRegistry
{
    public interface IPharmaService
    {
        event Action<object, TypedEventArgs<PharmaState>> StateChanged;

        event Action<InspectedRepeatInfo, long> OnRewindStart;

        event Action<InspectedRepeatInfo, long> OnRewindStop;

        event Action<int> RollMapReset;

        uint NotFlashedStripesCount { get; }

        bool Enabled { get; }

        PharmaState PharmaState { get; }

        bool Rewinding { get; }

        bool CanInspect(int repeatIndex);

        bool WaitingForReSync { get; }

        /// <summary>
        /// The result is nullable bool, so callers must handle null as well as true and false.
        /// </summary>
        bool? ToggleAccept(int repeatIndex);

        /// <summary>
        /// resetAll defaults to true when omitted.
        /// </summary>
        void DelayedReset(bool resetAll = true);
    }
}

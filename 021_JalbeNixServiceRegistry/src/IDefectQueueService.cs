/*
 * Controls a queue of selectable defects and its window (show, hide, minimize). It reports
 * selection, release, hiding and changes to whether selection is allowed through events.
 */
using System;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry
{
    public interface IDefectQueueService
    {
        event Action ClearDefectAndRewinderControlQueuesRequested;

        event Action<IDefect, DefectSelectionAction> DefectSelected;

        event Action Released;

        event Action Hidden;

        /// <summary>
        /// Pairs with the settable CanSelectDefect; the bool argument carries the new value.
        /// </summary>
        event Action<bool> CanSelectDefectChanged;

        bool IsLicensed { get; }

        bool CanSelectDefect { get; set; }

        void Show(bool machineStopped, bool inspectionEnabled);

        void Hide();

        void Minimize();

        void Reset();

        IDefect[] GetDefects();

        void SkipNextDefectToBePlaced();

        void ResetQueue();

        bool InDefectQueue(long processedLine);
    }
}

/*
 * Inspection contract: it exposes the last and previous repeat results, switches inspection on and
 * off, and raises events when a repeat is registered, when it is inspected and when inspection
 * changes.
 */
using System;
using TubeContracts.Inspection;

namespace JalbeNix.ServiceRegistry
{
    public interface IInspectionService
    {
        event Action<IRegisteredRepeat> RepeatRegistered;

        event Action<IRegisteredRepeat, IInspectionResult> RepeatInspected;

        /// <summary>
        /// These two events use an (object sender, args) signature instead of EventHandler.
        /// </summary>
        event Action<object, InspectionChangedEventArgs> InspectionChanged;

        event Action<object, ReadyForInspectionEventArgs> ReadyForInspection;

        InspectedRepeatInfo LastInspectedRepeat { get; }

        IRegisteredRepeat PreviouslyRegisteredRepeat { get; }

        IInspectionResult PreviouslyInspectionResult { get; }

        bool InspectionEnabled { get; set; }

        double RepeatLines { get; }

        /// <summary>
        /// keepWindowState defaults to false when the caller omits it.
        /// </summary>
        void ActivateInspection(bool keepWindowState = false);

        void DeactivateInspection();

        /// <summary>
        /// Both flags default to false; the bool result reports the outcome to the caller.
        /// </summary>
        bool ResetCurrentRoll(bool isStateChangeRequested = false, bool askForConfirmation = false);

        void InvalidateMinMaxImages();
    }
}

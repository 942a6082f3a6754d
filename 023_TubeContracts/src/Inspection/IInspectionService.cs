/*
 * Declares the inspection service contract. Its events fire for each registered and inspected
 * repeat, for inspection being switched on or off, for readiness and for reference image requests.
 * It also exposes the latest repeat and result, calls to activate or deactivate inspection, and a
 * roll reset.
 */
namespace TubeContracts.Inspection
{
    using System;

    public interface IInspectionService
    {
        event Action<RegisteredRepeat> RepeatRegistered;

        event Action<RegisteredRepeat, InspectionResult> RepeatInspected;

        event Action<object, InspectionChangedEventArgs> InspectionChanged;

        event Action<object, ReadyForInspectionEventArgs> ReadyForInspection;

        event Action ReferenceImageRequested;

        InspectedRepeatInfo LastInspectedRepeat { get; }

        RegisteredRepeat PreviouslyRegisteredRepeat { get; }

        InspectionResult PreviouslyInspectionResult { get; }

        bool InspectionEnabled { get; set; }

        void ActivateInspection(bool keepWindowState = false);

        void DeactivateInspection();

        double RepeatLines { get; }

        /// <summary>
        /// Both flags default to false, so a plain call requests no state change and asks for no
        /// confirmation.
        /// </summary>
        bool ResetCurrentRoll(bool isStateChangeRequested = false, bool askForConfirmation = false);

        void InvalidateMinMaxImages();
    }
}

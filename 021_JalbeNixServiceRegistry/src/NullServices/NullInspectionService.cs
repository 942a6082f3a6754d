using System;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;

namespace JalbeNix.ServiceRegistry.NullServices
{
    public class NullInspectionService : IService, IInspectionService
    {
        public NullInspectionService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.InspectionService;
        /// <summary>
        /// Each read constructs a new InspectedRepeatInfo, so two reads never return the same
        /// instance.
        /// </summary>
        public InspectedRepeatInfo LastInspectedRepeat => new InspectedRepeatInfo();
        /// <summary>
        /// Both previous-repeat values are always null; callers must check for null before using
        /// them.
        /// </summary>
        public RegisteredRepeat PreviouslyRegisteredRepeat => null;
        public InspectionResult PreviouslyInspectionResult => null;
        public bool InspectionEnabled
        {
            // Always reads false; the setter discards the assigned value.
            get => false;
            set { }
        }
        /// <summary>
        /// A fixed 100 lines per repeat, whatever the configuration.
        /// </summary>
        public double RepeatLines => 100;
        /// <summary>
        /// None of these events is raised by this class.
        /// </summary>
        public event Action<RegisteredRepeat> RepeatRegistered;
        public event Action<RegisteredRepeat, InspectionResult> RepeatInspected;
        public event Action<object, InspectionChangedEventArgs> InspectionChanged;
        public event Action<object, ReadyForInspectionEventArgs> ReadyForInspection;
        public event Action ReferenceImageRequested;

        public void ActivateInspection(bool keepWindowState = false)
        {
            //do nothing
        }

        public void DeactivateInspection()
        {
            //do nothing
        }

        public void InvalidateMinMaxImages()
        {

        }

        /// <summary>
        /// Always returns false, whatever flags are passed.
        /// </summary>
        public bool ResetCurrentRoll(bool isStateChangeRequested = false, bool askForConfirmation = false)
        {
            return false;
        }
    }
}

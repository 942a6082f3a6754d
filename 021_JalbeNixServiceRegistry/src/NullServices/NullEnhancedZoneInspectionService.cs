/*
 * Inert IEnhancedZoneInspectionService. It calls Register on itself when constructed, reports
 * itself as initialized, and its methods do nothing.
 */
using System;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry.NullServices
{
    public class NullEnhancedZoneInspectionService : IEnhancedZoneInspectionService
    {
        public NullEnhancedZoneInspectionService()
        {
            this.Register();
        }

        /// <summary>
        /// Both events start with an empty handler, so inside the class they are never null; this
        /// class never raises them.
        /// </summary>
        public event Action AdvancedDefectInspectionSettingsAccepted = () => { };
        public event Action EnhancedZoneTypeChanged = () => { };

        public bool IsGrayScaleCamera { get; set; }

        /// <summary>
        /// Always true, so callers that wait for initialization proceed immediately; Initialize
        /// itself does nothing.
        /// </summary>
        public bool Initialized => true;

        public ServiceType ServiceType => ServiceType.EnhancedZoneService;

        public void FireSettingsChanged()
        {
        }

        public void Initialize()
        {
        }

        public void ShowSettingsWindow(IntPtr handle)
        {
        }
    }
}

/*
 * Shows the pharma service's state changes as status messages, but only while rewind handling is
 * configured. Services come from the shared registry: inspection is resolved once, the others on
 * every access.
 */
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Enums.Extensions;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace TubeScan
{
    public class PharmaReverseWarner
    {
        private IInspectionService m_InspectionService = ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Inspection] as IInspectionService;
        public PharmaReverseWarner()
        {
            this.PharmaService.StateChanged += OnPharmaStateChanged;
        }

        private void OnPharmaStateChanged(object sender, TubeContracts.Pattern.TypedEventArgs<PharmaState> state)
        {
            if (IOControlSettings.RewindHandling != RewindHandling.None)
            {
                // The Prepare state is suppressed while inspection is disabled; every other state
                // is shown whenever rewind handling is active.
                if (state.Data == PharmaState.Prepare && !m_InspectionService.InspectionEnabled) { return; }
                StatusMessageService.SetText(state.Data.GetDescription(), 3);
            }
        }

        private IPharmaService PharmaService => ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Pharma] as IPharmaService;
        private IStatusMessageService StatusMessageService => ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.StatusMessage] as IStatusMessageService;
        /// <summary>
        /// Because this is read on each event, a changed rewind-handling setting takes effect
        /// without re-creating the warner.
        /// </summary>
        private IIOControlSettings IOControlSettings => ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.IOControl] as IIOControlSettings;
    }
}

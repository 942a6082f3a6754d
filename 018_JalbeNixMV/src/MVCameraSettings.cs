/*
 * Holds the MV camera-type settings that are stored in roaming application data. Right now this is
 * one switch for restarting the camera after a single failed request, and it raises
 * PropertyChanged when that switch changes.
 */
#region

using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TubeContracts.Configuration;
using TubeContracts.IO;

#endregion

namespace JalbeNix.MV
{
    [StoreIn(StoreIn.AppDataRoaming)]
    public class MVCameraSettings : IMVCameraSettings
    {
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// Marks these settings for the CameraTypeSettings slot, the slot the camera constructor
        /// checks before registering defaults.
        /// </summary>
        public IEnumerable<SettingsType> Types => new[] { SettingsType.CameraTypeSettings };

        private bool m_RestartCameraAfterSingleRequestFailure;

        /// <summary>
        /// If enabled, the camera will be stopped and resumed after a single image request failed with error 'DEV_NO_FREE_REQUEST_AVAILABLE'.
        /// </summary>
        [Description("If enabled, the camera will be stopped and resumed after a single image request failed with error 'DEV_NO_FREE_REQUEST_AVAILABLE'.")]
        public bool RestartCameraAfterSingleRequestFailure
        {
            get => m_RestartCameraAfterSingleRequestFailure;
            set
            {
                // Only a real change is stored and announced; assigning the current value raises
                // no event.
                if (m_RestartCameraAfterSingleRequestFailure != value)
                {
                    m_RestartCameraAfterSingleRequestFailure = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// PropertyChanged starts with an empty delegate, so it can be invoked without a null
        /// check. CallerMemberName supplies the property's name.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}

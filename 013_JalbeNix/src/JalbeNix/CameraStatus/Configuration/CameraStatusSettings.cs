/*
 * Holds the camera status settings, stored per machine: lists of error code names grouped as
 * error, warning and info entries, a list of codes to ignore, and a reset button visibility flag
 * that raises a change notification.
 */
using JalbeNix.Vision.Contracts;
using JalbeNix.ServiceRegistry;
using TubeContracts.Pattern;
using System.Collections.Generic;

namespace JalbeNix.CameraStatus.Configuration
{
    [StoreIn(StoreIn.Machine)]
    public class CameraStatusSettings : NotifyPropertyChanged, ICameraStatusSettings
    {
        public List<string> EntriesToIgnore { get; set; } = new List<string>();
        public List<string> ErrorEntries { get; set; } = new List<string>() { "DMR_DEV_NOT_FOUND", "DMR_DEV_REQUEST_CREATION_FAILED", "DEV_UNKNOWN_ERROR", "DEV_NO_FREE_REQUEST_AVAILABLE", "DMR_INTERNAL_ERROR", "DEV_INTERNAL_ERROR", "DEV_ACCESS_DENIED", "DMR_OUT_OF_MEMORY", "rrError", "rrDeviceAccessLost", "rrUnprocessibleRequest", "rrNotEnoughMemory" };
        public List<string> InfoEntries { get; set; } = new List<string>() { "DEV_WAIT_FOR_REQUEST_FAILED" };
        public List<string> WarningEntries { get; set; } = new List<string>() { "DMR_WAIT_ABANDONED", "DMR_DEV_REQUEST_QUEUE_EMPTY", "DEV_REQUEST_CANT_BE_UNLOCKED", "DEV_LOCKED_REQUEST_IN_QUEUE", "DEV_REQUEST_ALREADY_IN_USE", "rrTimeout", "rrRequestAborted", "rrFrameIncomplete", "rrFrameCorrupt" };

        private bool m_ResetButtonIsVisible = true;

        public bool ResetButtonIsVisible
        {
            get
            {
                return m_ResetButtonIsVisible;
            }

            set
            {
                // Raises the notification only on an actual change, so setting the same value
                // again raises nothing.
                if (value != m_ResetButtonIsVisible)
                {
                    m_ResetButtonIsVisible = value;
                    NotifyPropertyChange(nameof(ResetButtonIsVisible));
                }
            }
        }

        /// <summary>
        /// Declares the single settings type this object serves, CameraStatus, which is the key
        /// CameraStatusService and ViewModel use to look it up in ServiceExtensions.Settings.
        /// </summary>
        public IEnumerable<SettingsType> Types => new[] { SettingsType.CameraStatus };
    }
}

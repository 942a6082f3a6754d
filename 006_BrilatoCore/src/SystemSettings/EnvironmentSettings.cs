/*
 * Keeps operating-environment options, marked for the roaming user directory store: shutdown
 * command arguments, a saved tick count and whether a restart is allowed after a scan mode change.
 * Each setter stores and announces a value only when it differs from the current one, using the
 * inherited NotifyPropertyChange.
 */
using System.Collections.Generic;

using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern;

using JalbeNix.ServiceRegistry;

namespace Brilato.Core.SystemSettings
{
    [StoreIn(StoreIn.UserDirectoryRoaming)]
    public class EnvironmentSettings : NotifyPropertyChanged, IEnvironmentSettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.EnvironmentSettings };

        private string m_ShutDownCommandString = "-s -f -t 00";

        /// <summary>
        /// Command to initiate regular operating system shutdown.
        /// Default: -s -f -t 00
        /// </summary>
        public string ShutDownCommandString
        {
            get
            {
                return m_ShutDownCommandString;
            }
            set
            {
                // String != compares contents, so assigning an equal string raises no
                // notification.
                if (value != m_ShutDownCommandString)
                {
                    m_ShutDownCommandString = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// current date time status persisted to support host sleep / wake up
        /// </summary>
        long m_SaveTicks;
        [NoLogging]
        public long SaveTicks
        {
            // Kept as a raw long tick count rather than as a date-time value.
            get => m_SaveTicks;
            set
            {
                if (value != m_SaveTicks)
                {
                    m_SaveTicks = value;
                    NotifyPropertyChange();
                }
            }
        }

        private bool m_AllowRestartAfterScanModeChange;
        public bool AllowRestartAfterScanModeChange
        {
            get { return m_AllowRestartAfterScanModeChange; }
            set
            {
                if (value != m_AllowRestartAfterScanModeChange)
                {
                    m_AllowRestartAfterScanModeChange = value;
                    NotifyPropertyChange();
                }
            }
        }
    }
}

/*
 * Holds the black threshold and minimum registration precision for flash-off detection, and raises
 * PropertyChanged itself through a private helper. BlackThreshold is limited to 0..255, while
 * MinRegistrationPrecision is stored as given. MeasureThreshold is a runtime-only switch that is
 * left out of XML serialization and raises no notification.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;

using JalbeNix.ServiceRegistry;

namespace Brilato.Core.SystemSettings
{
    [StoreIn(StoreIn.XmlDirectories)]
    [ObsoleteFileName("Core_QLinkRewinder_WasteRemovalDetectionSettings.xml")]
    public class FlashOffDetectionSettings : IFlashOffDetectionSettings
    {
        /// <summary>
        /// Starts with an empty handler so the event is never null when the helper raises it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { return; };

        public IEnumerable<SettingsType> Types => new[] { SettingsType.FlashOffDetectionSettings };

        private double m_minRegistrationPrecision    = 0.85;
        private int    m_blackThreshold              =   30;
        private bool   m_measureThreshold            = false;

        public FlashOffDetectionSettings()
        {
        }

        public int BlackThreshold
        {
            get => m_blackThreshold;
            set
            {
                // The equality check runs before clamping, so with 255 stored, setting 300 passes
                // the check, is clamped back to 255 and still raises a notification.
                if (value == m_blackThreshold)
                    return;
                if (value < 0)
                    value = 0;
                if (value > 255)
                    value = 255;
                m_blackThreshold = value;
                NotifyPropertyChange();
            }
        }

        public double MinRegistrationPrecision
        {
            get => m_minRegistrationPrecision;
            set
            {
                if (m_minRegistrationPrecision != value)
                {
                    m_minRegistrationPrecision = value;
                    NotifyPropertyChange();
                }
            }
        }

        [XmlIgnore]
        [NoLogging]
        public bool MeasureThreshold
        {
            get => m_measureThreshold;
            set
            {
                if (m_measureThreshold != value)
                {
                    // No notification is raised here, so bound views do not see changes to this
                    // flag.
                    m_measureThreshold = value;
                }
            }
        }

        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

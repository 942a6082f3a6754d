/*
 * Keeps the user's measurement system as one boolean exposed two ways: Metric is persisted, and
 * SystemOfMeasurement is a derived enum view of it. Each of the two setters raises notifications
 * for both property names, so bindings to either view stay in step. The display language is stored
 * as a separate notifying property.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.IO;
using TubeContracts.Pattern;
using JalbeNix.ServiceRegistry;

namespace Brilato.Core.SystemSettings
{
    [StoreIn(StoreIn.System)]
    [SaveAs("UserIOSettings.xml")]
    public class UserIOSettings : NotifyPropertyChanged, IUserIOSettings
    {
        public IEnumerable<SettingsType> Types => new[] {SettingsType.UserIO};
        private bool m_Metric = true;
        private Language m_Language = Language.English;

        public bool Metric
        {
            get => m_Metric;
            set
            {
                if (value != m_Metric)
                {
                    m_Metric = value;
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(SystemOfMeasurement));
                }
            }
        }

        /// <summary>
        /// Excluded from XML, so only Metric is saved and this value is rebuilt from it on read.
        /// </summary>
        [XmlIgnore]
        public SystemOfMeasurement SystemOfMeasurement
        {
            get => m_Metric ? SystemOfMeasurement.Metric : SystemOfMeasurement.Imperial;
            set
            {
                // Any value other than Metric, not just Imperial, sets the flag to false.
                var metricValue = (value == SystemOfMeasurement.Metric);
                if (metricValue != m_Metric)
                {
                    m_Metric = metricValue;
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(Metric));
                }
            }
        }

        public Language CurrentLanguage
        {
            get => m_Language;
            set
            {
                if (value != m_Language)
                {
                    m_Language = value;
                    NotifyPropertyChange();
                }
            }
        }
    }
}

/*
 * Exposes CSV writer parameters for distance monitoring, mostly read straight from the registered
 * distance monitoring settings. A shared instance is created on first access to Instance. The
 * constructor subscribes to the source settings, so a ProtocolEntryFrequency change is copied into
 * CsvEntryFrequency, which then raises its own PropertyChanged.
 */
using System.ComponentModel;

using TubeContracts;
using TubeContracts.Enums;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using TubeContracts.IO;

using JalbeNix;

namespace Brilato.Core.SystemSettings
{
    /// <summary>
    /// Most settings are mapped 1:1 onto source settings.
    /// This might be mapped back to certain source settings if needed.
    /// </summary>
    public class DistanceMonitoringCsvWriterSettings : INotifyPropertyChanged, ICsvResultWriterSettings
    {

        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { return; };

        public static DistanceMonitoringCsvWriterSettings Instance
        {
            // Created on the first read and reused afterwards; the public constructor can still
            // create more instances, each with its own subscription to the source.
            get => instance ?? (instance = new DistanceMonitoringCsvWriterSettings());
        }

        public DistanceMonitoringCsvWriterSettings()
        {
            // The registry entry must be the concrete DistanceMonitoringSettings type because the
            // subscription casts to it; with any other implementation the cast yields null and the
            // += throws.
            m_distanceMonitoringSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.DistanceMonitoringSettings] as IDistanceMonitoringSettings;
            (m_distanceMonitoringSettings as DistanceMonitoringSettings).PropertyChanged += OnDistanceMonitoringSettingsPropertyChanged;
        }

        private void OnDistanceMonitoringSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only this property name is handled; other changes on the source are ignored.
            if ("ProtocolEntryFrequency" == e.PropertyName)
            {
                CsvEntryFrequency = m_distanceMonitoringSettings.ProtocolEntryFrequency;
            }
        }

        private static DistanceMonitoringCsvWriterSettings instance;
        private IDistanceMonitoringSettings m_distanceMonitoringSettings;

        public string CsvTag => "DistanceMonitoring";
        /// <summary>
        /// Read from the source on every access, so it always reflects the current value, but no
        /// PropertyChanged is raised for it.
        /// </summary>
        public int CsvMaximumNumberOfZones => m_distanceMonitoringSettings.MaximumNumberOfZonesAllowed;
        /// <summary>
        /// Starts at the enum's default value and follows ProtocolEntryFrequency only after that
        /// source property raises a change.
        /// </summary>
        private InspectionResultFileEntryFrequency m_EntryFrequency;
        public InspectionResultFileEntryFrequency CsvEntryFrequency
        {
            get => m_EntryFrequency;
            // Private, so only the change handler above writes it.
            private set
            {
                if (m_EntryFrequency != value)
                {
                    m_EntryFrequency = value;
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(CsvEntryFrequency)));
                }
            }
        }

        private bool m_FlushEachLine;
        public bool FlushEachLine
        {
            get => m_FlushEachLine;
            set
            {
                if (value != m_FlushEachLine)
                {
                    m_FlushEachLine = value;
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(FlushEachLine)));
                }
            }
        }

    }
}

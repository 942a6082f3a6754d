using JalbeNix.ServiceRegistry;
using System;
using System.Xml.Serialization;
using JalbeNix.ServiceRegistry.ServiceContracts;

namespace Brilato.Core.SystemSettings
{
    /// <summary>
    /// Contains <see cref="ISettings"/> to perform the waste removal detection.
    /// </summary>
    [StoreIn(StoreIn.UserProgramDataDirectory)]
    public class WasteRemovalDetectionSettings : ISettings
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When set to true the detection algorithm will perform a threshold measurement.
        /// </summary>
        [XmlIgnore]
        public bool MeasureThreshold = false;

        /// <summary>
        /// The minimum precission which is needed to detect the waste
        /// </summary>
        public double MinRegistrationPrecision = 0.85;

        /// <summary>
        /// Backing field for BlackThreshold; it is public, so writing it directly skips the 0..255
        /// clamp. The default of 50 is the value a new or unsaved settings file starts with.
        /// </summary>
        public int m_blackThreshold = 50;

        
        /// <summary>
        /// Creates a new <see cref="WasteRemovalDetectionSettings"/> instance.
        /// </summary>
        public WasteRemovalDetectionSettings() { }

        /// <summary>
        /// Copies only BlackThreshold, MeasureThreshold and MinRegistrationPrecision. Any other
        /// type, or null, is ignored and leaves this instance unchanged.
        /// </summary>
        public void Assign(object src) 
        {
            WasteRemovalDetectionSettings o = src as WasteRemovalDetectionSettings;
            if (o != null)
            {
                // Goes through the property, so a source value outside 0..255 arrives clamped.
                BlackThreshold = o.BlackThreshold;
                MeasureThreshold = o.MeasureThreshold;
                MinRegistrationPrecision = o.MinRegistrationPrecision;
            }
        }

        /// <summary>
        /// Not stored with these settings; it is read live from the system settings on every
        /// access.
        /// </summary>
        public long WasteOffsetLines
        {
            get
            {
                return GD.SystemSettings.QLinkRewinderConfiguration.WorkflowToWasteOffset_lines;
            }
        }

        public int WasteOffsetRepeats
        {
            get
            {
                return GD.SystemSettings.QLinkRewinderConfiguration.WorkflowToWasteOffset_Repeats;
            }
        }
        /// <inheritdoc/>
        public System.Collections.Generic.IEnumerable<SettingsType> Types => Type;
        public SettingsType[] Type { get { return new[] { SettingsType.QLinkWasteRemoval }; } }

        /// <inheritdoc/>
        public Settingsgroup Settingsgroup { get { return Settingsgroup.System; } }

        /// <inheritdoc/>
        public string Name { get { return "QLinkRewinder"; } }
        
        /// <summary>
        /// Threshold [0-255] to detect the waste cutting line.
        /// </summary>
        public int BlackThreshold
        {
            get { return m_blackThreshold; }
            set
            {
                // Clamps rather than rejects, so for example -10 becomes 0 and 300 becomes 255.
                if (value < 0)
                    value = 0;
                if (value > 255)
                    value = 255;
                m_blackThreshold = value;
            }
        }
    }
}

/*
 * Exposes the light tolerances of whichever setting set is selected in the base collection, so
 * callers can use the collection through the same interface as a single setting. Every accessor
 * forwards to SelectedSettingsSet on each call. Changing the selection therefore changes what
 * these properties read and write.
 */
using System.Xml.Serialization;
using TubeContracts.Infrastructure;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using System.Runtime.CompilerServices;

namespace Brilato.Core.InspectionConfig
{
    public class nqLightInspectionSettings : nqBaseInspectionSettings<nqLightInspectionSetting>,
        ILightInspectionSetting
    {
        #region Convenience Getters
        /// <summary>
        /// Excluded from XML because the values live in the individual setting sets, which the base
        /// collection holds.
        /// </summary>
        [XmlIgnore]
        [ForceLogging]
        public double LightToleranceBlue
        {
            get { return SelectedSettingsSet.LightToleranceBlue; }
            set { SelectedSettingsSet.LightToleranceBlue = value; }
        }

        [XmlIgnore]
        [ForceLogging]
        public double LightToleranceGray { get { return SelectedSettingsSet.LightToleranceGray; } }

        [XmlIgnore]
        [ForceLogging]
        public double LightToleranceGreen
        {
            get { return SelectedSettingsSet.LightToleranceGreen; }
            set { SelectedSettingsSet.LightToleranceGreen = value; }
        }

        [XmlIgnore]
        [ForceLogging]
        public double LightToleranceRed
        {
            get { return SelectedSettingsSet.LightToleranceRed; }
            set { SelectedSettingsSet.LightToleranceRed = value; }
        }
        #endregion Convenience Getters

    }

}

/*
 * Keeps the sharpening parameters of a recipe as keyed nqSharpenVisualSetting entries, with MEDIUM
 * selected by default and Amount and Width forwarding to the selected entry.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;

namespace Brilato.Core.InspectionConfig
{
    [StoreIn(StoreIn.RecipeSettings)]
    public class SharpenVisualSettings : nqBaseInspectionSettings<nqSharpenVisualSetting>, ISharpenVisualSetting
    {
        public SharpenVisualSettings()
        {
            SelectedSettingsKey = "MEDIUM";
        }

        /// <summary>
        /// Both values read and write the selected entry only.
        /// </summary>
        [ForceLogging]
        [XmlIgnore]
        public double Amount
        {
            get => SelectedSettingsSet.Amount;
            set => SelectedSettingsSet.Amount = value;
        }

        [ForceLogging]
        [XmlIgnore]
        public double Width
        {
            get => SelectedSettingsSet.Width;
            set => SelectedSettingsSet.Width = value;
        }

        public override IEnumerable<SettingsType> Types => new[] {SettingsType.SharpenVisual};

        public override void AssignAs(object source, StoreIn storeIn)
        {
            base.AssignAs(source, storeIn);
            // Locale defaults are added only for recipe storage; unlike scan mode settings, there
            // is no migration step.
            if (storeIn == StoreIn.RecipeSettings)
            {
                LocaleChecker.AddDefaults(this);
            }
        }
    }
}

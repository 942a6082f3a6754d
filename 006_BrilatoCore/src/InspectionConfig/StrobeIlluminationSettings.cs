using System.Collections.Generic;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;

namespace Brilato.Core.InspectionConfig
{
    /// <summary>
    /// Stored only in the local part of the recipe.
    /// </summary>
    [StoreIn(StoreIn.RecipeSettings_LocalOnly)]
    public class StrobeIlluminationSettings : nqIlluminationSetting 
    {
        // Also the tube controller's illumination (Lightning, alias Controller), where the old
        // IlluminationSettings.xml and SystemSettings.xml migrations look for it.
        public override IEnumerable<SettingsType> Types => new[] {SettingsType.StrobeIllumination, SettingsType.Lightning};
        
        public string StrobeMode
        {
            get => m_StrobeMode;
            set
            {
                // A notice is raised only on a real change, so setting the same mode twice is
                // silent.
                if (value != m_StrobeMode)
                {
                    m_StrobeMode = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// "Classic" is the mode until another is assigned.
        /// </summary>
        private string m_StrobeMode = "Classic";
    }
}

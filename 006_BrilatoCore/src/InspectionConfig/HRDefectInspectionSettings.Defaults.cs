using System.Collections.Generic;
using TubeContracts.Configuration;

namespace Brilato.Core.InspectionConfig
{
    public partial class HRDefectInspectionSettings
    {
        /// <summary>
        /// Gives each recipe that is still blank (width, height and density all 0, as a new
        /// recipe is) the default values of its preset name; recipes with values keep them.
        /// </summary>
        internal static void CheckHRDefectSettingDefaultValues<T>(IDictionary<string, T> recipes) where T : IHRDefectInspectionRecipe
        {
            foreach (var recipe in recipes)
            {
                if (recipe.Value.MinWidth == 0 && recipe.Value.MinHeight == 0 && recipe.Value.MinDensityInPercent == 0)
                {
                    recipe.Value.SetRecipeDefaultValues(recipe.Key);
                }
            }
        }
    }
}

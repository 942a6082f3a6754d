/*
 * Recipe defaults for the secondary variant, whose properties are declared in
 * HRDefectInspectionSettingBase. SMALL, MEDIUM and LARGE give size thresholds 4, 8 and 12 and
 * density 70, 70 and 50, the same numbers nqHRDefectInspectionSetting uses. Any other key leaves
 * the values unchanged.
 */
namespace Brilato.Core.InspectionConfig
{
    using System.Xml.Serialization;

    using TubeContracts.Infrastructure;
    using TubeResources;

    public class nqHRDefectInspectionSettingSecondary : HRDefectInspectionSettingBase
    {
        public override void SetRecipeDefaultValues(string recipeKey)
        {
            switch (recipeKey)
            {
                case nameof(TubeRecipeTypes.SMALL):
                    MinWidth = MinHeight = SplashLength = 4;
                    MinDensityInPercent = 70;
                    break;

                case nameof(TubeRecipeTypes.MEDIUM):
                    MinWidth = MinHeight = SplashLength = 8;
                    MinDensityInPercent = 70;
                    break;

                case nameof(TubeRecipeTypes.LARGE):
                    // Only LARGE lowers density, from 70 to 50.
                    MinWidth = MinHeight = SplashLength = 12;
                    MinDensityInPercent = 50;
                    break;
            }
        }
    }
}

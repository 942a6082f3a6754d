/*
 * Recipe defaults for the matrix variant, whose properties are declared in
 * HRDefectInspectionSettingBase. Its size thresholds are twice those of the secondary variant: 8,
 * 16 and 24 against 4, 8 and 12. MEDIUM already drops density to 50, and unknown keys change
 * nothing.
 */
namespace Brilato.Core.InspectionConfig
{
    using System.Xml.Serialization;

    using TubeContracts.Infrastructure;
    using TubeResources;

    public class nqHRDefectInspectionSettingMatrix : HRDefectInspectionSettingBase
    {
        public override void SetRecipeDefaultValues(string recipeKey)
        {
            switch (recipeKey)
            {
                case nameof(TubeRecipeTypes.SMALL):
                    // Setters run in the order SplashLength, MinHeight, MinWidth, all receiving
                    // the same number.
                    MinWidth = MinHeight = SplashLength = 8;
                    MinDensityInPercent = 70;
                    break;

                case nameof(TubeRecipeTypes.MEDIUM):
                    MinWidth = MinHeight = SplashLength = 16;
                    MinDensityInPercent = 50;
                    break;

                case nameof(TubeRecipeTypes.LARGE):
                    MinWidth = MinHeight = SplashLength = 24;
                    MinDensityInPercent = 50;
                    break;
            }
        }
    }

}

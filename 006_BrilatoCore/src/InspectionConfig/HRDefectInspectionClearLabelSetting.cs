/*
 * Sets per-recipe defaults for clear label defect inspection: minimum size and density for SMALL,
 * MEDIUM and LARGE.
 */
namespace Brilato.Core.InspectionConfig
{
	public class HRDefectInspectionClearLabelSetting : HRDefectInspectionSettingBase
	{
		public override void SetRecipeDefaultValues(string recipeKey)
		{
			switch (recipeKey)
			{
				case "SMALL":
					MinWidth = MinHeight = 8;
					MinDensityInPercent = 70;
					break;

				case "MEDIUM":
					MinWidth = MinHeight = 16;
					MinDensityInPercent = 70;
					break;

				case "LARGE":
					MinWidth = MinHeight = 24;
					MinDensityInPercent = 50;
					break;
			}

			// These splash values are applied for every key. Unknown keys keep their previous size
			// and density.
			SplashLength = 0;
			SplashLengthX = int.MaxValue;
		}
	}
}

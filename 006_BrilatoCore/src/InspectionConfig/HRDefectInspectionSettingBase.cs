/*
 * Base recipe for defect inspection, with minimum density, size and splash lengths. Each setter
 * passes the value through AuxMath.LimitValue and raises a change notification only when the
 * stored value changes.
 */
using System.ComponentModel;
using TubeContracts.Configuration;

namespace Brilato.Core.InspectionConfig
{
	public class HRDefectInspectionSettingBase : nqBaseInspectionSetting, IHRDefectInspectionRecipe
	{
		#region "fields"

		private int m_MinDensityInPercent;

		private int m_MinHeight;

		private int m_MinWidth;

		/// <summary>
		/// The defaults are a splash length of 8 in y, while in x the limit starts at int.MaxValue.
		/// </summary>
		private int m_SplashLength = 8;

		private int m_SplashLengthX = int.MaxValue;

		#endregion

		#region "properties"

		[Description("Minimum density of defect in percent. (= area of defect pixels / area of bounding rectangle)")]
		public int MinDensityInPercent
		{
			get => m_MinDensityInPercent;
			set
			{
				// Limited to the bounds 0 and 100 before comparison, so a value that maps to the
				// current one raises no notification.
				value = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 100);

				if (value != m_MinDensityInPercent)
				{
					m_MinDensityInPercent = value;
					NotifyPropertyChange(nameof(MinDensityInPercent));
				}
			}
		}

		[Description("Minimum height of defect.")]
		public int MinHeight
		{
			get => m_MinHeight;
			set
			{
				// The same pattern as the density, with 0 as the lower bound and int.MaxValue as
				// the upper bound.
				value = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue);

				if (value != m_MinHeight)
				{
					m_MinHeight = value;
					NotifyPropertyChange(nameof(MinHeight));
				}
			}
		}

		[Description("Minimum width of defect.")]
		public int MinWidth
		{
			get => m_MinWidth;
			set
			{
				value = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue);

				if (value != m_MinWidth)
				{
					m_MinWidth = value;
					NotifyPropertyChange(nameof(MinWidth));
				}
			}
		}

		[Description("Minimum length of splashes in y direction.")]
		public int SplashLength
		{
			get => m_SplashLength;
			set
			{
				value = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue);

				if (value != m_SplashLength)
				{
					m_SplashLength = value;
					NotifyPropertyChange(nameof(SplashLength));
				}
			}
		}

		[Description("Minimum length of splashes in x direction.")]
		public int SplashLengthX
		{
			get => m_SplashLengthX;
			set
			{
				value = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue);

				if (value != m_SplashLengthX)
				{
					m_SplashLengthX = value;
					NotifyPropertyChange(nameof(SplashLengthX));
				}
			}
		}

		#endregion

		/// <summary>
		/// Empty here; the clear label setting overrides it with per-recipe values.
		/// </summary>
		public virtual void SetRecipeDefaultValues(string recipeKey)
		{
		}
	}
}

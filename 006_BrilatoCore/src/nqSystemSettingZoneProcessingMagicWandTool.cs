/*
 * Holds the magic wand tool's gray-value threshold and that threshold's allowed range, plus the
 * expansion and hole-filling sizes in pixels. The threshold and the two sizes are passed through
 * AuxMath.LimitValue when set.
 */
using TubeContracts.Configuration;
using AuxiliaryFunctions;

namespace Brilato.Core
{
	/// <summary>
	/// nqSystemSettingZoneProcessingMagicWandTool for the systemsetting of ZoneProcessingMagicWandTool
	/// </summary>
	public class nqSystemSettingZoneProcessingMagicWandTool
	{
		#region private variables

		byte thresholdAsGrayValue = 20;
		byte minimumThresholdInGrayValues = 0;
		byte maximumThresholdInGrayValues = 255;

		int expansionSizeInPixel;
		int fillingHoleSizeInPixel;
		#endregion

		#region public properties

		/// <summary>
		/// The threshold is bounded by the minimum and maximum that are current when it is set.
		/// Changing those bounds later does not touch a stored threshold, so the bounds must be set
		/// first.
		/// </summary>
		public byte ThresholdAsGrayValue
		{
			get { return thresholdAsGrayValue; }
			set { thresholdAsGrayValue = AuxMath.LimitValue(value, this.minimumThresholdInGrayValues, this.maximumThresholdInGrayValues); }
		}

		public byte MinimumThresholdInGrayValues
		{
			get { return minimumThresholdInGrayValues; }
			set { this.minimumThresholdInGrayValues = value; }
		}

		public byte MaximumThresholdInGrayValues
		{
			get { return maximumThresholdInGrayValues; }
			set { this.maximumThresholdInGrayValues = value; }
		}

		/// <summary>
		/// Expansion is bounded to -99..99, so negative values are allowed. Hole filling below uses
		/// 0..99.
		/// </summary>
		public int ExpansionSizeInPixel
		{
			get { return this.expansionSizeInPixel; }
			set { this.expansionSizeInPixel = AuxMath.LimitValue(value, -99, 99); }
		}

		public int FillingHoleSizeInPixel
		{
			get { return this.fillingHoleSizeInPixel; }
			set { this.fillingHoleSizeInPixel = AuxMath.LimitValue(value, 0, 99); }
		}

		#endregion
	}
}

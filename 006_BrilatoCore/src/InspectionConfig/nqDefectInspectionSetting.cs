/*
 * A single defect-inspection preset. The grid sizes are clamped to 1..32, the search radius to
 * 0..2, and the defect count to between 1 and the number of cells in the search square. Only
 * changes that survive clamping raise events.
 */
using TubeContracts.Configuration;
using AuxiliaryFunctions;
using System.ComponentModel;

namespace Brilato.Core.InspectionConfig
{
	public class nqDefectInspectionSetting : nqBaseInspectionSetting, IDefectInspectionSetting
	{
		private int m_GridX = 7;
		public int GridX
		{
			get
			{
				return m_GridX;
			}
			set
			{
				// Out-of-range input is clamped rather than rejected: for example, 40 becomes 32
				// and 0 becomes 1.
				value = AuxMath.LimitValue(value, 1, 32);
				if (value != m_GridX)
				{
					m_GridX = value;
					NotifyPropertyChange("GridX");
				}
			}
		}

		private int m_GridY = 7;
		public int GridY
		{
			get
			{
				return m_GridY;
			}
			set
			{
				value = AuxMath.LimitValue(value, 1, 32);
				if (value != m_GridY)
				{
					m_GridY = value;
					NotifyPropertyChange("GridY");
				}
			}
		}

		private int m_SearchRadius = 1;
		public int SearchRadius
		{
			get
			{
				return m_SearchRadius;
			}
			set
			{
				// Changing the radius re-clamps the stored count against the new maximum.
				value = AuxMath.LimitValue(value, 0, 2);
				if (value != m_SearchRadius)
				{
					m_SearchRadius = value;
					CheckAndSetDefectsInRadius(m_DefectsInRadius);
				}
			}
		}
		private int m_DefectsInRadius = 4;
		[System.ComponentModel.Bindable(true)]
		public int DefectsInRadius
		{
			get
			{
				return m_DefectsInRadius;
			}
			set
			{
				CheckAndSetDefectsInRadius(value);
			}
		}
		private void CheckAndSetDefectsInRadius(int aValue)
		{
			// The maximum is the cell count of a square with side 2r+1: r=0 gives 1, r=1 gives 9,
			// r=2 gives 25. With r=1, a count of 12 is stored as 9.
			int max = (2 * m_SearchRadius + 1) * (2 * m_SearchRadius + 1);
			aValue = AuxMath.LimitValue(aValue, 1, max);
			if (aValue != m_DefectsInRadius)
			{
				m_DefectsInRadius = aValue;
				NotifyPropertyChange("DefectsInRadius");
			}
		}
	}
}

/*
 * A single color-inspection preset. Red, green and blue tolerances each start at 0.05 and raise a
 * change event only when the value actually differs. Gray has no storage of its own and always
 * returns the red tolerance.
 */
using TubeContracts.Configuration;
using System.Xml.Serialization;

namespace Brilato.Core.InspectionConfig
{
	public class nqColorInspectionSetting : nqBaseInspectionSetting, IColorInspectionSetting
	{
		/// <summary>
		/// Read-only: to change gray, set ColorToleranceRed.
		/// </summary>
		public double ColorToleranceGray
		{
			get
			{
				return ColorToleranceRed;
			}
		}

		private double m_ColorToleranceRed = 0.05;
		public double ColorToleranceRed
		{
			get
			{
				return m_ColorToleranceRed;
			}
			set
			{
				// Setting an equal value raises no event, so the owning collection writes nothing
				// back.
				if (value != m_ColorToleranceRed)
				{
					m_ColorToleranceRed = value;
					// Red also drives Gray, so both names are announced and listeners bound
					// to Gray get notice too.
					NotifyPropertyChange("ColorToleranceRed");
					NotifyPropertyChange("ColorToleranceGray");
				}
			}
		}

		private double m_ColorToleranceGreen = 0.05;
		public double ColorToleranceGreen
		{
			get
			{
				return m_ColorToleranceGreen;
			}
			set
			{
				if (value != m_ColorToleranceGreen)
				{
					m_ColorToleranceGreen = value;
					NotifyPropertyChange("ColorToleranceGreen");
				}
			}
		}

		private double m_ColorToleranceBlue = 0.05;
		public double ColorToleranceBlue
		{
			get
			{
				return m_ColorToleranceBlue;
			}
			set
			{
				if (value != m_ColorToleranceBlue)
				{
					m_ColorToleranceBlue = value;
					NotifyPropertyChange("ColorToleranceBlue");
				}
			}
		}
	}
}

/*
 * Holds user-level colors that mark each defect kind on the roll map, starting from fixed WPF
 * named colors. Each setter compares the old and new color by their string form and raises a
 * change notification only when that text differs. RestoreToDefaults writes the same named colors
 * back through the setters, so listeners hear only about colors that had actually been changed.
 */
using JalbeNix.ServiceRegistry;
using System.Collections.Generic;
using System.Windows.Media;

using MediaColors = System.Windows.Media.Colors;

using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core.SystemSettings
{
	[StoreIn(StoreIn.User)]
	public class RollMapColorsSetting : NotifyPropertyChanged, ISettings, IRollMapColorsSettings
	{
		public IEnumerable<SettingsType> Types
		{
			get
			{
				return new SettingsType[] { SettingsType.RollMapColors };
			}
		}

		/// <summary>
		/// These starting colors match the ones RestoreToDefaults assigns; when changing a default,
		/// keep both lists in step or a restore will not give the first-run colors.
		/// </summary>
		private Color m_SmallDefectColor = MediaColors.Gold;
		private Color m_MediumDefectColor = MediaColors.Orange;
		private Color m_LargeDefectColor = MediaColors.Red;
		private Color m_AcceptedDefectColor = MediaColors.Green;
		private Color m_MeasurementDefectColor = MediaColors.Black;
		private Color m_DeltaEDefectColor = MediaColors.Turquoise;
		private Color m_BarcodeDefectColor = MediaColors.Blue;
		private Color m_OCRDefectColor = MediaColors.Brown;

		/// <summary>
		/// Parameterless constructor with no body; the field initializers above supply every
		/// default color.
		/// </summary>
		public RollMapColorsSetting()
		{
		}

		/// <inheritdoc />
		public Color AcceptedDefectColor
		{
			get { return m_AcceptedDefectColor; }
			set
			{
				// Compares the colors' text form (for an sRGB color, its #AARRGGBB hex string)
				// instead of Color equality, so assigning Green over an existing Green raises
				// nothing.
				if (value.ToString() != m_AcceptedDefectColor.ToString())
				{
					m_AcceptedDefectColor = value;
					NotifyPropertyChange(nameof(AcceptedDefectColor));
				}
			}
		}

		/// <inheritdoc />
		public Color SmallDefectColor
		{
			get { return m_SmallDefectColor; }
			set
			{
				if (value.ToString() != m_SmallDefectColor.ToString())
				{
					m_SmallDefectColor = value;
					NotifyPropertyChange(nameof(SmallDefectColor));
				}
			}
		}

		/// <inheritdoc />
		public Color MediumDefectColor
		{
			get { return m_MediumDefectColor; }
			set
			{
				if (value.ToString() != m_MediumDefectColor.ToString())
				{
					m_MediumDefectColor = value;
					NotifyPropertyChange(nameof(MediumDefectColor));
				}
			}
		}

		/// <inheritdoc />
		public Color LargeDefectColor
		{
			get { return m_LargeDefectColor; }
			set
			{
				if (value.ToString() != m_LargeDefectColor.ToString())
				{
					m_LargeDefectColor = value;
					NotifyPropertyChange(nameof(LargeDefectColor));
				}
			}
		}

		/// <inheritdoc />
		public Color MeasurementDefectColor
		{
			get { return m_MeasurementDefectColor; }
			set
			{
				if (value.ToString() != m_MeasurementDefectColor.ToString())
				{
					m_MeasurementDefectColor = value;
					NotifyPropertyChange(nameof(MeasurementDefectColor));
				}
			}
		}

		/// <inheritdoc />
		public Color DeltaEDefectColor
		{
			get { return m_DeltaEDefectColor; }
			set
			{
				if (value.ToString() != m_DeltaEDefectColor.ToString())
				{
					m_DeltaEDefectColor = value;
					NotifyPropertyChange(nameof(DeltaEDefectColor));
				}
			}
		}

		/// <inheritdoc />
		public Color BarcodeDefectColor
		{
			get { return m_BarcodeDefectColor; }
			set
			{
				if (value.ToString() != m_BarcodeDefectColor.ToString())
				{
					m_BarcodeDefectColor = value;
					NotifyPropertyChange(nameof(BarcodeDefectColor));
				}
			}
		}

		/// <inheritdoc />
		public Color OCRDefectColor
		{
			get { return m_OCRDefectColor; }
			set
			{
				if (value.ToString() != m_OCRDefectColor.ToString())
				{
					m_OCRDefectColor = value;
					NotifyPropertyChange(nameof(OCRDefectColor));
				}
			}
		}

		/// <inheritdoc />
		public void RestoreToDefaults()
		{
			// Each assignment passes through its setter, so a color already equal to its default
			// raises no PropertyChanged; for example, after changing only LargeDefectColor, a
			// restore raises a single notification, for that color alone.
			SmallDefectColor = MediaColors.Gold;
			MediumDefectColor = MediaColors.Orange;
			LargeDefectColor = MediaColors.Red;
			AcceptedDefectColor = MediaColors.Green;
			MeasurementDefectColor = MediaColors.Black;
			DeltaEDefectColor = MediaColors.Turquoise;
			BarcodeDefectColor = MediaColors.Blue;
			OCRDefectColor = MediaColors.Brown;
		}
	}
}

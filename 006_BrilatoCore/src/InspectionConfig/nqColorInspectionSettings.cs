/*
 * A color preset collection whose tolerance properties forward to the working copy of the selected
 * preset. Writes therefore reach the stored preset through the base's change handling, while gray
 * stays read-only and follows red.
 */
using System;

using JalbeNix;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;

using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Infrastructure;

using AuxiliaryFunctions;
using System.Xml.Serialization;

namespace Brilato.Core.InspectionConfig
{
	public class nqColorInspectionSettings : nqBaseInspectionSettings<nqColorInspectionSetting>, IColorInspectionSetting
	{
		/// <summary>
		/// Static, so one value is shared by every instance; it is not part of any preset.
		/// </summary>
		public static Boolean IsGrayScaleOnly { get; set; }

		[XmlIgnore, ForceLogging]
		public double ColorToleranceBlue
		{
			get { return SelectedSettingsSet.ColorToleranceBlue; }
			set { SelectedSettingsSet.ColorToleranceBlue = value; }
		}

		[XmlIgnore]
		public double ColorToleranceGray
		{
			// No setter: gray follows ColorToleranceRed.
			get { return SelectedSettingsSet.ColorToleranceGray; }
		}

		[XmlIgnore, ForceLogging]
		public double ColorToleranceGreen
		{
			get { return SelectedSettingsSet.ColorToleranceGreen; }
			set { SelectedSettingsSet.ColorToleranceGreen = value; }
		}

		[XmlIgnore, ForceLogging]
		public double ColorToleranceRed
		{
			get { return SelectedSettingsSet.ColorToleranceRed; }
			set { SelectedSettingsSet.ColorToleranceRed = value; }
		}
	}
}

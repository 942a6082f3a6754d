/*
 * A site-stored set of color-inspection presets for the LR lane, marked with an obsolete file
 * name. It selects the NORMAL key at construction and reports LaneSettingsColor as its type. After
 * a site assignment it adds locale defaults. Clone returns a flat snapshot of the selected key and
 * the four color tolerances.
 */
using System;
using System.Collections.Generic;

using JalbeNix;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;

using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.IO;

using AuxiliaryFunctions;
using System.Xml.Serialization;

namespace Brilato.Core.InspectionConfig
{
	[StoreIn(StoreIn.Site)]
	[ObsoleteFileName("ColorInspectionSettings.xml")]
	public class LRColorInspectionSettings : nqColorInspectionSettings, ICloneable
	{
		public LRColorInspectionSettings()
			: base()
		{
			SelectedSettingsKey = "NORMAL";
		}
		public override IEnumerable<SettingsType> Types
		{
			get
			{
				return new SettingsType[] { SettingsType.LaneSettingsColor };
			}
		}
		public override void AssignAs(object source, StoreIn storeIn)
		{
			base.AssignAs(source, storeIn);
			// Locale defaults are added only after the base has handled a site assignment.
			if (storeIn == StoreIn.Site)
			{
				LocaleChecker.AddDefaults(this);
			}
		}

		public object Clone()
		{
			CloneableColorSettings result = new CloneableColorSettings();
			Reflection.AssignFromOther(this, result);
			return result;
		}

		/// <summary>
		/// Gray is settable here, unlike on the live setting where it mirrors red. The snapshot
		/// holds no presets.
		/// </summary>
		private class CloneableColorSettings : BaseSettingsClone, IColorInspectionSetting
		{
			public string SelectedSettingsKey { get; set; }
			public double ColorToleranceBlue { get; set; }
			public double ColorToleranceGray { get; set; }
			public double ColorToleranceGreen { get; set; }
			public double ColorToleranceRed { get; set; }
		}
	}
}

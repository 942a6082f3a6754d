/*
 * A site-stored set of light-inspection presets for the LR lane, marked with an obsolete file
 * name. It selects NORMAL at construction and reports LaneSettingsLight as its settings type.
 * After a site assignment it adds locale defaults. Clone returns a snapshot holding only the
 * selected key and the four light tolerances.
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
	[ObsoleteFileName("LightInspectionSettings.xml")]
	public class LRLightInspectionSettings : nqLightInspectionSettings, ICloneable
	{
		public LRLightInspectionSettings()
			: base()
		{
			SelectedSettingsKey = "NORMAL";
		}
		public override IEnumerable<SettingsType> Types
		{
			get
			{
				return new SettingsType[] { SettingsType.LaneSettingsLight };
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
			CloneableLightInspectionSettings result = new CloneableLightInspectionSettings();
			Reflection.AssignFromOther(this, result);
			return result;
		}

		/// <summary>
		/// The snapshot has no presets, only the key and the tolerance values.
		/// </summary>
		private class CloneableLightInspectionSettings : BaseSettingsClone, ILightInspectionSetting
		{
			public string SelectedSettingsKey { get; set; }
			public double LightToleranceBlue { get; set; }
			public double LightToleranceGray { get; set; }
			public double LightToleranceGreen { get; set; }
			public double LightToleranceRed { get; set; }

		}
	}
}

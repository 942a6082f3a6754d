/*
 * A site-stored set of light-inspection presets for the HR lane. It selects the NORMAL key at
 * construction and reports LaneSettingsHRLight as its settings type. After a site assignment it
 * adds locale defaults. Clone produces a flat snapshot of the selected key and the four light
 * tolerances.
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
	public class HRLightInspectionSettings : nqLightInspectionSettings, ICloneable
	{
		public HRLightInspectionSettings()
			: base()
		{
			SelectedSettingsKey = "NORMAL";
		}
		public override IEnumerable<SettingsType> Types
		{
			get
			{
				return new SettingsType[] { SettingsType.LaneSettingsHRLight };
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
			HRLightInspectionSettingsClone result = new HRLightInspectionSettingsClone();
			Reflection.AssignFromOther(this, result);
			return result;
		}

		/// <summary>
		/// Holds only the key and the tolerances as plain properties, so a clone carries no
		/// presets.
		/// </summary>
		private class HRLightInspectionSettingsClone : BaseSettingsClone, ILightInspectionSetting
		{
			public string SelectedSettingsKey { get; set; }
			public double LightToleranceBlue { get; set; }
			public double LightToleranceGray { get; set; }
			public double LightToleranceGreen { get; set; }
			public double LightToleranceRed { get; set; }
		}

	}
}

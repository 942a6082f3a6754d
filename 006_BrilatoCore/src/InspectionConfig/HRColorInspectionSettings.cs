/*
 * Color inspection settings stored per user, with the NORMAL recipe selected initially. Clone
 * returns an instance of a private holder class filled by reflection, not another
 * HRColorInspectionSettings.
 */
using AuxiliaryFunctions;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using TubeContracts.Configuration;
using TubeContracts.IO;

namespace Brilato.Core.InspectionConfig
{
	[StoreIn(StoreIn.UserStoragePath)]
	public class HRColorInspectionSettings : nqColorInspectionSettings, ICloneable
	{
		/// <summary>
		/// Plain property holder whose only job is to receive values copied by Clone. It is exposed
		/// through IColorInspectionSetting.
		/// </summary>
		private class HRColorInspectionSettingsClone : BaseSettingsClone, IColorInspectionSetting
		{
			public string SelectedSettingsKey { get; set; }
			public double ColorToleranceBlue { get; set; }
			public double ColorToleranceGray { get; set; }
			public double ColorToleranceGreen { get; set; }
			public double ColorToleranceRed { get; set; }
		}

		public HRColorInspectionSettings()
		{
			SelectedSettingsKey = "NORMAL";
		}
		public override IEnumerable<SettingsType> Types => new[] { SettingsType.HRColorInspection };

		public override void AssignAs(object source, StoreIn storeIn)
		{
			base.AssignAs(source, storeIn);
			// Locale defaults are added only when loading from user storage.
			if (storeIn == StoreIn.UserStoragePath)
				LocaleChecker.AddDefaults(this);
		}

		public object Clone()
		{
			HRColorInspectionSettingsClone clone = new HRColorInspectionSettingsClone();
			Reflection.AssignFromOther(this, clone);
			return clone;
		}
	}
}

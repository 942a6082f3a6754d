/*
 * A site-stored set of defect-inspection presets for the LR lane, marked with an obsolete file
 * name. It selects MEDIUM at construction and reports LaneSettingsDefect as its type. After a site
 * assignment it adds locale defaults. Clone yields a flat snapshot of the grid, radius and count
 * values.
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
	[ObsoleteFileName("DefectInspectionSettings.xml")]
	public class LRDefectInspectionSettings : nqDefectInspectionSettings, ICloneable
	{
		public LRDefectInspectionSettings()
			: base()
		{
			SelectedSettingsKey = "MEDIUM";
		}
		public override IEnumerable<SettingsType> Types
		{
			get
			{
				return new SettingsType[] { SettingsType.LaneSettingsDefect };
			}
		}
		public override void AssignAs(object source, StoreIn storeIn)
		{
			base.AssignAs(source, storeIn);
			// Locale defaults are added only after the base has replaced the presets from a site
			// source.
			if (storeIn == StoreIn.Site)
			{
				LocaleChecker.AddDefaults(this);
			}
		}
		public object Clone()
		{
			CloneableLRDefectSettings result = new CloneableLRDefectSettings();
			Reflection.AssignFromOther(this, result);
			return result;
		}
		/// <summary>
		/// Plain auto-properties without the live setting's range limits. Values copied in are
		/// stored exactly as given.
		/// </summary>
		private class CloneableLRDefectSettings : BaseSettingsClone, IDefectInspectionSetting
		{
			public int DefectsInRadius
			{
				get; set;
			}

			public int GridX
			{
				get; set;
			}

			public int GridY
			{
				get; set;
			}

			public int SearchRadius
			{
				get; set;
			}

			public string SelectedSettingsKey { get; set; }
		}
	}
}

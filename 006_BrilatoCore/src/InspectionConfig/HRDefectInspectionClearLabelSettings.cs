/*
 * A site-stored set of clear-label defect-inspection presets built on the zone base. It sets the
 * selected key to MEDIUM at construction and reports LaneSettingsDataFilter as its type. After a
 * site assignment it fills in locale defaults and then checks the defect default values.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using JalbeNix;
using JalbeNix.ServiceRegistry;

using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.IO;

namespace Brilato.Core.InspectionConfig
{
	[StoreIn(StoreIn.Site)]
	public class HRDefectInspectionClearLabelSettings : HRDefectInspectionZoneSettingsBase<HRDefectInspectionClearLabelSetting>
	{
		public HRDefectInspectionClearLabelSettings()
			: base()
		{
			SelectedSettingsKey = "MEDIUM";
		}

		public override IEnumerable<SettingsType> Types
		{
			get
			{
				return new SettingsType[] { SettingsType.LaneSettingsDataFilter };
			}
		}

		public override void AssignAs(object source, StoreIn storeIn)
		{
			base.AssignAs(source, storeIn);
			// The extra defaults run only after the base has replaced the presets from a site
			// source.
			if (storeIn == StoreIn.Site)
			{
				LocaleChecker.AddDefaults<HRDefectInspectionClearLabelSetting>(this);
				HRDefectInspectionSettings.CheckHRDefectSettingDefaultValues(this);
			}
		}
	}

}

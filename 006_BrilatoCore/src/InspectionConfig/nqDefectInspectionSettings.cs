/*
 * A defect preset collection whose grid, radius and count properties forward to the working copy
 * of the selected preset. The range limits and the radius-dependent count limit of
 * nqDefectInspectionSetting therefore apply to every write.
 */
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
	public class nqDefectInspectionSettings : nqBaseInspectionSettings<nqDefectInspectionSetting>, IDefectInspectionSetting
	{
		[XmlIgnore, ForceLogging]
		public int DefectsInRadius
		{
			get { return SelectedSettingsSet.DefectsInRadius; }
			// Order matters: with radius 0, setting 9 stores 1. Set SearchRadius before
			// DefectsInRadius when raising both.
			set { SelectedSettingsSet.DefectsInRadius = value; }
		}

		[XmlIgnore, ForceLogging]
		public int GridX
		{
			get { return SelectedSettingsSet.GridX; }
			set { SelectedSettingsSet.GridX = value; }
		}

		[XmlIgnore, ForceLogging]
		public int GridY
		{
			get { return SelectedSettingsSet.GridY; }
			set { SelectedSettingsSet.GridY = value; }
		}

		[XmlIgnore, ForceLogging]
		public int SearchRadius
		{
			get { return SelectedSettingsSet.SearchRadius; }
			set { SelectedSettingsSet.SearchRadius = value; }
		}
	}
}

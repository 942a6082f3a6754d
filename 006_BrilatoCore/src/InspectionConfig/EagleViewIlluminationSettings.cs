/*
 * Illumination settings registered under the EagleView illumination type and stored in the machine
 * storage path.
 */
using JalbeNix.ServiceRegistry;
using System.Collections.Generic;
using TubeContracts.Configuration;
using TubeContracts.IO;

namespace Brilato.Core.InspectionConfig
{
	[StoreIn(StoreIn.MachineStoragePath)]
	public class EagleViewIlluminationSettings : nqIlluminationSetting
	{
		public override IEnumerable<SettingsType> Types => new[] { SettingsType.EagleViewIlluminationSetting };
	}
}

/*
 * Holds the lane zoom tool's initial zoom size, window size and lane separator opacity, with their
 * defaults. A fixed type, group and name identify it to the settings system, and the StoreIn
 * attribute places it in the service store.
 */
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using TubeContracts.Configuration;

namespace Brilato.Core.SystemSettings
{
	[StoreIn(StoreIn.Service)]
	public class LaneZoomToolConfiguration : ILaneZoomToolConfiguration, ISettings
	{
		public int InitialZoomSizeInPixel { get; set; } = 120;

		public int WindowSize { get; set; } = 240;

		public double LaneSeparatorOpacity { get; set; } = 0.8;

		public SettingsType[] Type => new SettingsType[] { SettingsType.LaneZoomConfiguration };

		public Settingsgroup Settingsgroup => Settingsgroup.Services;

		public string Name => "LaneZoomToolConfiguration";

		/// <summary>
		/// Copies the three values only when the source is a LaneZoomToolConfiguration. Any other
		/// object, including null, fails the pattern test and leaves this instance unchanged.
		/// </summary>
		public void Assign(object other)
		{
			if (other is LaneZoomToolConfiguration cfg)
			{
				InitialZoomSizeInPixel = cfg.InitialZoomSizeInPixel;
				WindowSize = cfg.WindowSize;
				LaneSeparatorOpacity = cfg.LaneSeparatorOpacity;
			}
		}
	}
}

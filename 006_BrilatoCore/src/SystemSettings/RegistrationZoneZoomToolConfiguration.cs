/*
 * Keeps the registration zone zoom tool's window size and zone-to-border distance, which are the
 * only values Assign copies. It also computes the registration sample zone as a rectangle in image
 * pixels. That rectangle comes from the global settings and the current production repeat offset.
 */
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.Windows;
using System.Xml.Serialization;
using TubeContracts.Configuration;

namespace Brilato.Core.SystemSettings
{
	[StoreIn(StoreIn.Service)]
	public class RegistrationZoneZoomToolConfiguration : IRegistrationZoneZoomToolConfiguration, ISettings
	{
		/// <summary>
		/// Computed on every read from global state, so it is left out of XML serialization.
		/// </summary>
		[XmlIgnore]
		public Rect RegistrationZoneInImagePixel 
		{ 
			get 
			{
				// The zone is a fixed 64 by 64 square at the configured sample position. Its Y is
				// made relative to the current repeat by subtracting CameraRepeatY.
				Rect zoneImagePixel = new Rect(GD.Settings.RegistrationSampleZoneX, GD.Settings.RegistrationSampleZoneY, 
					64, 64);

				// A rotated live image mirrors the zone in both axes. For example, with 1000 used
				// pixels and zone left 100, the new left is 1000 - 100 - 64 = 836. Y is mirrored
				// against the corrected repeat height in the same way.
				if (GD.Settings.RotateLiveImage)
				{
					return new Rect(GD.Settings.StripeWidthTotalNumberOfUsedPixels - zoneImagePixel.Left - zoneImagePixel.Width,
						GD.Settings.CameraRepeatHeightCorrected_lines - (zoneImagePixel.Top - GD.Production.CameraRepeatY) - zoneImagePixel.Height,
						zoneImagePixel.Width, zoneImagePixel.Height);
				}
				else
				{
					return new Rect(zoneImagePixel.Left,
						zoneImagePixel.Top - GD.Production.CameraRepeatY,
						zoneImagePixel.Width, zoneImagePixel.Height);
				}
			} 
		}

		public int WindowSize { get; set; } = 400;
		public int ZoneToBorderDistanceInImagePixel { get; set; } = 60;

		public SettingsType[] Type => new SettingsType[] { SettingsType.RegistrationZoneZoomToolConfiguration };

		public Settingsgroup Settingsgroup => Settingsgroup.Services;

		public string Name => "RegistrationZoneZoomToolConfiguration";

		public void Assign(object other)
		{
			if (other is RegistrationZoneZoomToolConfiguration cfg)
			{
				WindowSize = cfg.WindowSize;
				ZoneToBorderDistanceInImagePixel = cfg.ZoneToBorderDistanceInImagePixel;
			}
		}
	}
}

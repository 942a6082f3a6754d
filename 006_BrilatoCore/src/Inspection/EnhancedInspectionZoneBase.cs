/*
 * Base for inspection zones: it stores the zone rectangle and allocates two scratch byte arrays
 * for the left and right stripes of the zone.
 */
using System.Drawing;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core.Inspection
{
	public abstract class EnhancedInspectionZoneBase
	{
		private const int MaxNumInstances = 8;

		public EnhancedInspectionZoneBase(IExclusiveNativeBuffer reference, Rectangle roi)
		{
			ZoneRectangle = roi;

			ZoneStripeTmpStride = 16;
			// The size is taken once, at construction. Each of the MaxNumInstances rows holds 16
			// bytes per repeat line, so 1000 lines give 16000 bytes per row.
			int maxVerticalLinesInstance = ZoneStripeTmpStride * ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines;

			ZoneLeftStripeTmp = new byte[MaxNumInstances, maxVerticalLinesInstance];
			ZoneRightStripeTmp = new byte[MaxNumInstances, maxVerticalLinesInstance];
		}

		public static IImageAcquisitionSettings ImageAcquisitionSettings => Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings;

		public Rectangle ZoneRectangle { get; protected set; }

		public byte[,] ZoneLeftStripeTmp { get; private set; }

		public byte[,] ZoneRightStripeTmp { get; private set; }

		public int ZoneStripeTmpStride { get; private set; }
	}
}

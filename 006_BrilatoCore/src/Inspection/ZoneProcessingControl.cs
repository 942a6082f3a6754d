using Brilato.Core.ImageProcessing;
using JalbeNix.ServiceRegistry;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;

namespace Brilato.Core.Inspection
{
	/// <summary>
	/// Manages the zones of one inspection type and the live image clone buffer, which exists only
	/// while the inspection is enabled.
	/// </summary>
	public abstract class ZoneProcessingControl<TConfig, TZone> where TConfig : IZoneInspectionSettingsGeneration0 where TZone : EnhancedInspectionZoneBase
    {
		/// <summary>
		/// A custom settings object, when set, replaces the registered settings for every instance
		/// of this closed generic type.
		/// </summary>
		public static IInspectionSettings InspectionSettings => CustomInspectionSettings ?? ServiceExtensions.Settings[SettingsType.Inspection] as IInspectionSettings;
		public static IInspectionSettings CustomInspectionSettings { get; set; }
		public static IImageAcquisitionSettings ImageAcquisitionSettings => ServiceExtensions.Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings;

		private IList<TZone> m_Zones = new List<TZone>();

		public TConfig Settings => CustomSettings != null ? CustomSettings : OriginalSettings;

		public abstract TConfig OriginalSettings { get; }

		public abstract TZone CreateZone(IExclusiveNativeBuffer reference, Rectangle r, WpfImage overlay);

		public TConfig CustomSettings { get; set; }

		public bool IsEnabled => Settings.IsEnabled;

		/// <summary>
		/// Enabled but with no rectangular zones means the inspection is inactive.
		/// </summary>
		public bool IsActive => IsEnabled && m_Zones.Count > 0;

		public bool ApplyBlurring => Settings.ApplyBlurring;

		/// <summary>
		///     Contains the live image clone sized by the current width, the
		///     <see cref="IImageAcquisitionSettings.CameraRepeatHeightCorrected_lines" />
		///     and the subsampling factors of the <see cref="IInspectionSettings" />.
		/// </summary>
		public Native.ExclusiveNativeBuffer LiveImageClone { get; private set; }

		/// <summary>
		///     Gets a list of the detected zones
		/// </summary>
		/// <returns>The list of InspectionZones</returns>
		public IList<TZone> GetZones()
		{
			return m_Zones;
		}

		/// <summary>
		///     Creates the inspection zones from the rectangular secondary zones.
		/// </summary>
		/// <param name="reference">The etc buffer of the last defined roll.</param>
		/// <param name="secondaryZones">secondaryZones (rectangles)</param>
		public void GenerateInspectionZones(IExclusiveNativeBuffer reference, IEnumerable<nqShape> secondaryZones, WpfImage overlay = null)
		{
			// When disabled, the existing zones and buffer are left untouched.
			if (!IsEnabled)
				return;

			var rectangles = new List<Rectangle>();
			if (secondaryZones != null)
				rectangles = secondaryZones.Where(x => x.ShapeType == nqShapeType.Rectangle).ToList().Select(x => x.BoundingBox).ToList();

			CreateZonesFromRectangles(reference, rectangles, overlay);
			HandleBuffer();
		}

		protected void CreateZonesFromRectangles(IExclusiveNativeBuffer reference, List<Rectangle> rectangles, WpfImage overlay)
		{
			var zones = new List<TZone>();
			rectangles?.ForEach(r =>
			{
				zones.Add(CreateZone(reference, r, overlay));
			});
			// The list is replaced as a whole, so callers holding the old list from GetZones keep
			// the previous zones.
			m_Zones = zones;
		}

		protected void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Settings.IsEnabled))
				HandleBuffer();
		}

		/// <summary>
		///     If the related buffer of this zone is null or its dimensions differs from the current width and height, the
		///     current width and height are used to create a new
		///     <see cref="Native.ExclusiveNativeBuffer" />.
		/// </summary>
		private void CreateLiveImageClone()
		{
			// Example: width 4000 with subsampling 2 gives 2000 columns; integer division drops
			// any remainder.
			var w = tsMemory.Instance.CurrentWidth / InspectionSettings.SubsamplingHorizontal;
			var h = ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines / InspectionSettings.SubsamplingVertical;

			if (LiveImageClone != null)
			{
				if (w == LiveImageClone.Width && h == LiveImageClone.Height)
					return;

				ClearLiveImageClone();
			}

			// The buffer is 4 bytes per pixel, and all columns and rows are marked in use.
			LiveImageClone = new Native.ExclusiveNativeBuffer("CreateLiveImageClone", w, h, 4, false, false, true)
			{
				ColumnsInUse = w,
				RowsInUse = h
			};
		}

		private void ClearLiveImageClone()
		{
			LiveImageClone?.Dispose();
			LiveImageClone = null;
		}

		private void HandleBuffer()
		{
			if (Settings.IsEnabled)
				CreateLiveImageClone();
			else
				ClearLiveImageClone();
		}
	}
}

/*
 * Derives camera line counts, image spacing and a live snapshot height from five other settings
 * objects, which Initialize looks up in the service registry and then listens to. Most derived
 * values are computed on read from those objects. The live snapshot height is instead cached in a
 * field and recomputed either lazily or whenever a handler sees a relevant source property change.
 * Each change handler first refreshes that cache and then raises PropertyChanged for every derived
 * property the source feeds. Clone returns a nested snapshot type with settable properties.
 */
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AuxiliaryFunctions;
using TubeContracts;
using TubeContracts.Configuration;


namespace Brilato.Core.SystemSettings
{
	[JalbeNix.ServiceRegistry.StoreInAttribute(TubeContracts.IO.StoreIn.LocalStorage)]
	public class ImageAcquisitionSettings : JalbeNix.ServiceRegistry.IInitializableSettings, ISettings, INotifyPropertyChanged, IImageAcquisitionSettings, ICloneable
	{
		/// <summary>
		/// The no-op handler attached here lets NotifyPropertyChange raise the event without a null
		/// check, even when nobody has subscribed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

		/// <summary>
		/// These references stay null until Initialize resolves all of them, and the computed
		/// properties dereference them without checks, so they must not be read before
		/// initialization.
		/// </summary>
		private IScanModeInspectionSetting m_ScanModeInspectionSetting;

		private HardwareSettings m_HardwareSettings;
		private IRollSettings m_RollSettings;
		private ICylinderSetting m_CylinderSettings;
		private IInspectionSettings m_InspectionSettings;

		public ImageAcquisitionSettings()
		{
			// The field initializer already sets the same sentinel; any value of zero or below
			// makes LiveSnapshotHeight recompute on its next read.
			m_LiveSnapshotHeight = int.MinValue;
		}

		public IEnumerable<SettingsType> Types
		{
			get { return new[] { SettingsType.ImageAcquisition }; }
		}

		/// <summary>
		/// When a traversing camera is expected, the traversing label repeat is used; otherwise the
		/// physical repeat is converted to stripe-camera lines and scaled, e.g. 300 mm / 0.1 mm *
		/// 1.02 = 3060 lines.
		/// </summary>
		public int CameraRepeatHeightCorrected_lines
		{
			get
			{
				if (m_HardwareSettings.TraversingCameraExpected)
				{
					return TraversingCamera_CorrectedLabelRepeatHeight_Lines;
				}

				return (int)Math.Round(m_RollSettings.PhysicalRepeatHeight_mm / m_HardwareSettings.StripeCameraResolutionMM * m_ScanModeInspectionSetting.StripeCamera_StaticStripeCorrectionFactor);
			}
		}

		/// <summary>
		/// Applies the same static correction factor to the uncorrected traversing label repeat,
		/// e.g. 1500 lines * 1.02 = 1530.
		/// </summary>
		public int TraversingCamera_CorrectedLabelRepeatHeight_Lines
		{
			get { return (int)Math.Round(TraversingCamera_LabelRepeatHeight_Lines*m_ScanModeInspectionSetting.StripeCamera_StaticStripeCorrectionFactor); }
		}

		/// <summary>
		/// Splits the image spacing among the labels on the cylinder and converts the result to
		/// stripe-camera lines, e.g. 600 mm / 2 / 0.1 mm = 3000 lines; the double dividend keeps
		/// this from being integer division.
		/// </summary>
		public int TraversingCamera_LabelRepeatHeight_Lines
		{
			get { return (int) Math.Round(TraversingCamera_DistanceBetweenImages_mm / TraversingCamera_NumberOfLabelsOnCylinder / m_HardwareSettings.StripeCameraResolutionMM); }
		}

		public int TraversingCamera_NumberOfLabelsOnCylinder
		{
			get
			{
				// This is the same corrected repeat height the non-traversing branch of
				// CameraRepeatHeightCorrected_lines produces, used here as the size of one label
				// in lines.
				int maxLabelHeightinStripeCameraLines = (int) Math.Round(m_RollSettings.PhysicalRepeatHeight_mm / m_HardwareSettings.StripeCameraResolutionMM * m_ScanModeInspectionSetting.StripeCamera_StaticStripeCorrectionFactor);
		        
				// The rounded ratio of spacing to repeat height (e.g. 600 / 300 = 2) goes to
				// AuxMath.LimitValue with 1 and a second limit: how many labels fit into the
				// maximum spacing. That second limit uses integer division and truncates, e.g.
				// 18021 / 3060 = 5.
				return AuxMath.LimitValue((int)Math.Round(TraversingCamera_DistanceBetweenImages_mm / m_RollSettings.PhysicalRepeatHeight_mm), 1, TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines / maxLabelHeightinStripeCameraLines);
			}
		   
		}

		[Browsable(false)]
		public int LiveSnapshotHeight
		{
			get
			{
				// Covers both the int.MinValue sentinel and a non-positive result; while the
				// inspection settings are missing, the update leaves the field untouched and the
				// sentinel itself is returned.
				if (m_LiveSnapshotHeight <= 0)
				{
					UpdateLiveSnapshotHeight();
				}
				return m_LiveSnapshotHeight;
			}
		}

		/// <summary>
		/// Adds the configured extra lines on both sides of the repeat, e.g. 3060 + 2 * 50 = 3160.
		/// </summary>
		private void UpdateLiveSnapshotHeight()
		{
			if (m_InspectionSettings != null)
				m_LiveSnapshotHeight = CameraRepeatHeightCorrected_lines + 2 * m_InspectionSettings.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
		}

		/// <summary>
		/// Fixed value independent of every setting, so no handler raises a change for it.
		/// </summary>
		public int TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses
		{
			get
			{
				return 16383;
			}
		}

		/// <summary>
		/// Scales the fixed impulse count by the traversing encoder resolution, e.g. 16383 * 0.05
		/// mm = 819.15 mm.
		/// </summary>
		public double TraversingCamera_MaxDistanceBetweenImages_mm =>
			TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses *
			m_HardwareSettings.TraversingCamera_EncoderResolution_mm;

		/// <summary>
		/// Uses a fixed 0.05 divisor and 1.1 multiplier rather than StripeCameraResolutionMM, and
		/// the cast truncates, e.g. 819.15 / 0.05 * 1.1 = 18021.3 gives 18021.
		/// </summary>
		public int TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines =>
			(int)(TraversingCamera_MaxDistanceBetweenImages_mm / 0.05 * 1.1);

		/// <summary>
		/// A valid cylinder setting takes precedence; otherwise the repeat height plus the tracking
		/// offset is used, e.g. 300 + 5 = 305 mm.
		/// </summary>
		public double TraversingCamera_DistanceBetweenImages_mm =>
			m_CylinderSettings.IsValid
				? m_CylinderSettings.RealLengthMM
					: m_RollSettings.PhysicalRepeatHeight_mm + m_RollSettings.EagleViewTrackingOffsetMM;

		/// <summary>
		/// For example, 305 mm / 0.05 mm = 6100 impulses.
		/// </summary>
		public int TraversingCamera_DistanceBetweenImages_EncoderImpulses =>
			(int)Math.Round(TraversingCamera_DistanceBetweenImages_mm / m_HardwareSettings.TraversingCamera_EncoderResolution_mm);

		public int TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLines =>
			(int)Math.Round(TraversingCamera_DistanceBetweenImages_mm / m_HardwareSettings.StripeCameraResolutionMM * m_ScanModeInspectionSetting.StripeCamera_StaticStripeCorrectionFactor);

		/// <summary>
		/// With 6100 impulses the result is true; any count above 8191 gives false.
		/// </summary>
		public bool TraversingCamera_IsHardwareFullResolutionMode =>
			TraversingCamera_DistanceBetweenImages_EncoderImpulses <= 8191;

		/// <summary>
		/// Other property names, including null or empty ones, are ignored by this handler.
		/// </summary>
		private void OnScanModeChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "HeightCompensationFactor":
				case "StripeCamera_EncoderStripeOffset_pulses":
				case "StripeCamera_StaticStripeCorrectionFactor":
					// The cache is refreshed before any notification, so a listener reading
					// LiveSnapshotHeight inside its handler already sees the new value.
					UpdateLiveSnapshotHeight();
					NotifyPropertyChange(nameof(TraversingCamera_LabelRepeatHeight_Lines));
					NotifyPropertyChange(nameof(TraversingCamera_CorrectedLabelRepeatHeight_Lines));
					NotifyPropertyChange(nameof(TraversingCamera_NumberOfLabelsOnCylinder));
					NotifyPropertyChange(nameof(CameraRepeatHeightCorrected_lines));
					NotifyPropertyChange(nameof(TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLines));
					NotifyPropertyChange(nameof(LiveSnapshotHeight));
					break;
			}
		}

		private void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// This flag only selects the branch of CameraRepeatHeightCorrected_lines, so only
				// that value and the snapshot height are raised.
				case "TraversingCameraExpected":
					UpdateLiveSnapshotHeight();
					NotifyPropertyChange(nameof(CameraRepeatHeightCorrected_lines));
					NotifyPropertyChange(nameof(LiveSnapshotHeight));
					break;
				// The maximum-distance properties are raised in this case only.
				case "TraversingCamera_EncoderResolution_mm":
					UpdateLiveSnapshotHeight();
					NotifyPropertyChange(nameof(TraversingCamera_MaxDistanceBetweenImages_mm));
					NotifyPropertyChange(nameof(TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines));
					NotifyPropertyChange(nameof(TraversingCamera_LabelRepeatHeight_Lines));
					NotifyPropertyChange(nameof(TraversingCamera_CorrectedLabelRepeatHeight_Lines));
					NotifyPropertyChange(nameof(TraversingCamera_NumberOfLabelsOnCylinder));
					NotifyPropertyChange(nameof(CameraRepeatHeightCorrected_lines));
					NotifyPropertyChange(nameof(TraversingCamera_DistanceBetweenImages_EncoderImpulses));
					NotifyPropertyChange(nameof(TraversingCamera_IsHardwareFullResolutionMode));
					NotifyPropertyChange(nameof(LiveSnapshotHeight));
					break;
				case "StripeCameraResolutionMM":
				case "EncoderResolution_mm":
				case "StripeCamera_EncoderResolution_multiplier":
					// The three cases share one body; only the stripe camera resolution also
					// raises the corrected image spacing in lines, so that notification is gated
					// on the name.
					if (e.PropertyName == "StripeCameraResolutionMM")
						NotifyPropertyChange(nameof(TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLines));
					UpdateLiveSnapshotHeight();
					NotifyPropertyChange(nameof(TraversingCamera_LabelRepeatHeight_Lines));
					NotifyPropertyChange(nameof(TraversingCamera_CorrectedLabelRepeatHeight_Lines));
					NotifyPropertyChange(nameof(TraversingCamera_NumberOfLabelsOnCylinder));
					NotifyPropertyChange(nameof(CameraRepeatHeightCorrected_lines));
					NotifyPropertyChange(nameof(LiveSnapshotHeight));
					break;
				// A null or empty name means the whole source changed, so the cache is refreshed
				// and an empty name is passed on, telling binding clients to reread every
				// property.
				case null:
				case "":
					UpdateLiveSnapshotHeight();
					NotifyPropertyChange(string.Empty);
					break;
			}
		}

		private void OnRollSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "PhysicalRepeatHeight_mm":
				case "EagleViewTrackingOffsetMM":
					UpdateLiveSnapshotHeight();
					NotifyPropertyChange(nameof(CameraRepeatHeightCorrected_lines));
					NotifyPropertyChange(nameof(TraversingCamera_NumberOfLabelsOnCylinder));
					NotifyPropertyChange(nameof(TraversingCamera_LabelRepeatHeight_Lines));
					NotifyPropertyChange(nameof(TraversingCamera_CorrectedLabelRepeatHeight_Lines));
					NotifyPropertyChange(nameof(TraversingCamera_DistanceBetweenImages_mm));
					NotifyPropertyChange(nameof(TraversingCamera_DistanceBetweenImages_EncoderImpulses));
					NotifyPropertyChange(nameof(TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLines));
					NotifyPropertyChange(nameof(LiveSnapshotHeight));
					break;
				case null:
				case "":
					UpdateLiveSnapshotHeight();
					NotifyPropertyChange(string.Empty);
					break;
			}
		}

		private void OnCylinderSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// Unlike the hardware and roll handlers, a null or empty name here raises the
				// specific list of dependents rather than an empty-name broadcast.
				case null:
				case "":
				case nameof(ICylinderSetting.IsValid):
				case nameof(ICylinderSetting.RealLengthMM):
					UpdateLiveSnapshotHeight();
					NotifyPropertyChange(nameof(CameraRepeatHeightCorrected_lines));
					NotifyPropertyChange(nameof(TraversingCamera_NumberOfLabelsOnCylinder));
					NotifyPropertyChange(nameof(TraversingCamera_LabelRepeatHeight_Lines));
					NotifyPropertyChange(nameof(TraversingCamera_CorrectedLabelRepeatHeight_Lines));
					NotifyPropertyChange(nameof(TraversingCamera_DistanceBetweenImages_mm));
					NotifyPropertyChange(nameof(TraversingCamera_DistanceBetweenImages_EncoderImpulses));
					NotifyPropertyChange(nameof(TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLines));
					NotifyPropertyChange(nameof(LiveSnapshotHeight));
					break;
			}
		}

		private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
		{
			this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public bool Initialized
		{
			// True only when every registry lookup returned an object of the expected type.
			get { return m_HardwareSettings != null && m_ScanModeInspectionSetting != null && m_RollSettings != null && m_CylinderSettings != null && m_InspectionSettings != null; }
		}

		public void Initialize()
		{
			// Returning early keeps the handlers from being subscribed a second time.
			if (Initialized)
				return;

			// Each as-cast yields null when the registry entry has a different type, which leaves
			// the object uninitialized.
			m_ScanModeInspectionSetting = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;

			m_HardwareSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.Hardware] as HardwareSettings;
			m_RollSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.RollData] as IRollSettings;
			m_CylinderSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.Cylinder] as ICylinderSetting;
			m_InspectionSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.Inspection] as IInspectionSettings;
			// Handlers are hooked up only when all five references resolved; otherwise nothing is
			// subscribed and a later call repeats the lookups.
			if (Initialized)
			{
				m_ScanModeInspectionSetting.PropertyChanged += OnScanModeChanged;
				m_HardwareSettings.PropertyChanged += OnHardwareSettingsChanged;
				m_RollSettings.PropertyChanged += OnRollSettingsChanged;
				m_CylinderSettings.PropertyChanged += OnCylinderSettingsChanged;
				m_InspectionSettings.PropertyChanged += OnInspectionSettingsChanged;
			}
		}

		private void OnInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case null:
				case "":
				case nameof(IInspectionSettings.NumberOfVisibleExtraLinesBeforeAndAfterRepeat):
					UpdateLiveSnapshotHeight();
					NotifyPropertyChange(nameof(LiveSnapshotHeight));
					break;
			}
		}

		/// <summary>
		/// int.MinValue marks the cache as not yet computed.
		/// </summary>
		private int m_LiveSnapshotHeight = int.MinValue;

		public object Clone()
		{
			// The nested type has plain settable properties and no event wiring, so whatever
			// Reflection.AssignFromOther writes into it does not follow later changes to the
			// source settings.
			var c = new ClonableAcquisitionSettings();
			Reflection.AssignFromOther(this, c);

			return c;
		}

		// ReSharper disable MemberHidesStaticFromOuterClass
		// ReSharper disable once InconsistentNaming
		class ClonableAcquisitionSettings : JalbeNix.ServiceRegistry.BaseSettingsClone, IImageAcquisitionSettings
		{
			/// <summary>
			/// Holds the outer class's derived values as auto-properties, so a copy needs none of
			/// the five source settings objects.
			/// </summary>
			public int CameraRepeatHeightCorrected_lines { get; set; }
			public int TraversingCamera_CorrectedLabelRepeatHeight_Lines { get; set; }
			public int TraversingCamera_LabelRepeatHeight_Lines { get; set; }
			public int TraversingCamera_NumberOfLabelsOnCylinder { get; set; }
			public int TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses { get; set; }
			public int TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines { get; set; }
			public double TraversingCamera_MaxDistanceBetweenImages_mm { get; set; }
			public double TraversingCamera_DistanceBetweenImages_mm { get; set; }
			public int TraversingCamera_DistanceBetweenImages_EncoderImpulses { get; set; }
			public int TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLines { get; set; }
			public bool TraversingCamera_IsHardwareFullResolutionMode { get; set; }
			public int LiveSnapshotHeight { get; set; }
		}
	}
}

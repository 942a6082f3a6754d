/*
 * Holds the inspection tuning values as change-notifying properties and gates the coarse and fine
 * inspection modes behind license features. Initialize resolves the license service, the LR defect
 * inspection settings and the storage service from ServiceExtensions. Only once all three are
 * present does it cache the license flags and subscribe to GridY changes and to storage loads.
 * After a load, if neither mode is in effect, OnAfterLoad switches one on, preferring fine.
 * Several properties are derived from others and raise extra notifications when their inputs
 * change, and Clone produces a flat snapshot through a private property-bag class.
 */
using AuxiliaryFunctions;
using AuxiliaryFunctions.Configuration;
using AuxiliaryFunctions.Interop;
using Newtonsoft.Json;
using Brilato.Core;
using Brilato.Licensing;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core
{
	/// <summary>
	/// Defines inspection settings
	/// </summary>
	[StoreIn(TubeContracts.IO.StoreIn.SettingsCollection)]
	public class InspectionSettings : NotifyPropertyChanged, IInitializableSettings, IInspectionSettings
	{
		private bool m_GenerateDebugImages;
		private bool m_GenerateDebugTeachingImages;
		private bool m_GenerateDebugInspectionFeatureImages;
        private int m_CameraIntersectionExclusionRegionRadius;
        private int m_LaneIntersectionExclusionRegionRadius;
        private bool m_AssertLaneDefectAreaSignalForStartingRepeat;
		/// <summary>
		/// Optimized is the Canny variant used until another value is assigned.
		/// </summary>
		private CannyImplementation m_CannyImplementationUsed = CannyImplementation.Optimized;
		private bool m_EdgeTolerantMode;

		/// <summary>
		/// Starts at 2 parallel feeds; its setter applies no bounds.
		/// </summary>
		private int m_NumberOfParallelFeedsInAlgorithms = 2;
		private int m_RepeatsInReferenceImage = 2;
		/// <summary>
		/// Starts at 131072, which is 2 to the power 17, matching the power-of-two form the setter
		/// enforces.
		/// </summary>
		private long m_StripedBitmapRingBufferLines = 131072;
		/// <summary>
		/// Coarse mode starts requested and fine mode not requested; the effective values also
		/// depend on the license flags declared further down.
		/// </summary>
		private bool m_UseCoarseInspection = true;
		private bool m_UseFineInspection;
		
		/// <summary>
		/// allow downsampling of image subregions before inspection tasks are done.
		/// default is 1 for horizontal and vertical , i.e. no downsampling
		/// </summary>
		private int m_DownsamplingHorizontal = 1;
		private int m_DownsamplingVertical = 1;
		#region RGB to Gray parameters
		private bool m_EnableRGBtoGrayWeightedAveraging = true;

		private bool m_EnableBlurring = true;
		
		#endregion RGB to Gray parameters
		/// <summary>
		/// Roughly 1.2 threads per logical processor plus one, rounded up and then rounded down to
		/// an even number by clearing the lowest bit. Example: 8 processors give 1 + 9.6 = 10.6,
		/// ceiling 11, cleared to 10; 4 processors give 5.8, ceiling 6, which stays 6. This
		/// initializer bypasses the setter's 1..100 bounds.
		/// </summary>
		private int m_NumberOfBlobFilterThreads =
             (int)Math.Ceiling(1 + Environment.ProcessorCount * 1.2) & ~1;

		/// <summary>
		/// These three references are resolved together by Initialize and are all non-null exactly
		/// when Initialized is true.
		/// </summary>
		private Licensing.ILicenseService m_LicenseService;
		
		private IDefectInspectionSetting m_LRDefectInspectionSettings;
		
		private IStorageService m_StorageService;

		public bool Initialized =>
			m_LicenseService != null &&
			m_LRDefectInspectionSettings != null 
			&& m_StorageService != null;

		public void Initialize()
		{
			// Returning early keeps a second call from resolving the services again and from
			// subscribing the handlers twice.
			if (Initialized)
			{
				return;
			}

			m_LicenseService = ServiceExtensions.Services[ServiceType.License] as Licensing.ILicenseService;
			m_LRDefectInspectionSettings = ServiceExtensions.Settings[SettingsType.LRDefectInspectionSettings] as IDefectInspectionSetting;
			m_StorageService = ServiceExtensions.Services[ServiceType.Storage] as IStorageService;
			
			// If any of the three lookups ends up null, including through an as cast to a
			// non-matching type, nothing is cached or subscribed and Initialized stays false, so a
			// later call tries again.
			if (Initialized)
			{
				// License flags are read once here; the Use*Inspection getters combine them with
				// the stored requests.
				m_LicensedCoarse = m_LicenseService.IsLicenseFeatureEnabled(Licenses.CoarseInspection);
				m_LicensedFine = m_LicenseService.IsLicenseFeatureEnabled(Licenses.FineInspection);
				m_LRDefectInspectionSettings.PropertyChanged += OnLRSettingsChanged;
				m_StorageService.AfterLoad += OnAfterLoad;
			}
		}

		/// <summary>
		/// Runs after storage loads so a loaded configuration does not leave both modes off while a
		/// license permits one. Example: stored coarse false and fine false with fine licensed
		/// turns fine on and leaves coarse off. It queries the license service directly rather than
		/// the cached flags.
		/// </summary>
		private void OnAfterLoad(IStorage arg1, IStorage arg2)
		{
			if (!UseCoarseInspection && !UseFineInspection)
			{
				if (m_LicenseService.IsLicenseFeatureEnabled(Licenses.FineInspection))
					UseFineInspection = true;
				else if (m_LicenseService.IsLicenseFeatureEnabled(Licenses.CoarseInspection))
					UseCoarseInspection = true;
			}
		}

		private void OnLRSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// A null or empty property name is handled like GridY, as a signal that any
				// property may have changed; every other name is ignored.
				case null:
				case "":
				case nameof(IDefectInspectionSetting.GridY):
					break;
				default:
					return;
			}

			base.NotifyPropertyChange(nameof(NumberOfVisibleExtraLinesBeforeAndAfterRepeat));
		}

		public int NumberOfVisibleExtraLinesBeforeAndAfterRepeat
		{
			get
			{
                // Yields 0 unless coarse inspection is in effect, meaning both requested and
                // licensed; otherwise it mirrors GridY of the LR settings. Initialize must
                // therefore have resolved those settings before this is read with coarse mode on.
                // OnLRSettingsChanged and the UseCoarseInspection setter raise the notification
                // for this property.
                if (!UseCoarseInspection)
                    return 0;

                return m_LRDefectInspectionSettings.GridY;
			}
		}


		public bool GenerateDebugImages
		{
			get => m_GenerateDebugImages;
			set
			{
				// As in every setter here, the field is written and a notification raised only
				// when the new value differs, so assigning the current value again is silent.
				if (value != m_GenerateDebugImages)
				{
					m_GenerateDebugImages = value;
					base.NotifyPropertyChange("GenerateDebugImages");
				}
			}
		}

		public bool GenerateDebugTeachingImages
		{
			get => m_GenerateDebugTeachingImages;
			set
			{
				if (value != m_GenerateDebugTeachingImages)
				{
					m_GenerateDebugTeachingImages = value;
					base.NotifyPropertyChange("GenerateDebugTeachingImages");
				}
			}
		}

		/// <summary>
		/// True when the ring buffer holds at least that many lines, equal counts included.
		/// Example: with 131072 lines, 131072 fits and 131073 does not.
		/// </summary>
		public bool FitsInBuffer(long pixelLines)
            => m_StripedBitmapRingBufferLines >= pixelLines;
		
		/// <summary>
		/// Returns a CloneableInspectionSettings filled by
		/// AuxiliaryFunctions.Reflection.AssignFromOther from this instance. The clone's members
		/// are plain auto-properties, so derived values such as RepeatsInReferenceImageMinus1 are
		/// held there as fixed values and do not follow later changes here.
		/// </summary>
		public object Clone()
		{
			var clone = new CloneableInspectionSettings();
			AuxiliaryFunctions.Reflection.AssignFromOther(this, clone);
			return clone;
		}


		public bool GenerateDebugInspectionFeatureImages
		{
			get => m_GenerateDebugInspectionFeatureImages;
			set
			{
				if (value != m_GenerateDebugInspectionFeatureImages)
				{
					m_GenerateDebugInspectionFeatureImages = value;
					base.NotifyPropertyChange("GenerateDebugInspectionFeatureImages");
				}
			}
		}

		public int CameraIntersectionExclusionRegionRadius
		{
			get => m_CameraIntersectionExclusionRegionRadius;
			set
			{
                // The limit is applied before the comparison, so the change check and the
                // notification see the value bounded to 0..1000.
                value = AuxMath.LimitValue(value, 0, 1000);

                if (value != m_CameraIntersectionExclusionRegionRadius)
                {
                    m_CameraIntersectionExclusionRegionRadius = value;
                    base.NotifyPropertyChange("CameraIntersectionExclusionRegionRadius");
                }
            }
        }

        [Description("TextureInspection: Defines a tolerance area (in terms of pixels) around each "
                                           + "lane. If the center of bounding box for a defect blob falls within "
                                           + "this tolerance, the blob will be discarded.")]
        public int LaneIntersectionExclusionRegionRadius
        {
            get => m_LaneIntersectionExclusionRegionRadius;
            set
            {
                // Bounded to 0..1000 before the change check, the same way as the camera radius.
                value = AuxMath.LimitValue(value, 0, 1000);

                if (value != m_LaneIntersectionExclusionRegionRadius)
                {
                    m_LaneIntersectionExclusionRegionRadius = value;
                    base.NotifyPropertyChange("LaneIntersectionExclusionRegionRadius");
                }
            }
        }

        [Description("TextureInspection: If set, the defect signal will be asserted at the " +
                                           "beginning of defect area for each lane.")]
		public bool AssertLaneDefectAreaSignalForStartingRepeat
		{
			get => m_AssertLaneDefectAreaSignalForStartingRepeat;
			set
			{
                if (value != m_AssertLaneDefectAreaSignalForStartingRepeat)
                {
                    m_AssertLaneDefectAreaSignalForStartingRepeat = value;
                    base.NotifyPropertyChange("AssertLaneDefectAreaSignalForStartingRepeat");
                }
            }
        }

		[Description("currently 3 implementation is supported namely „fastest“, „optimized“ and „original“. "
			+ "\nThe „original“ and „optimized“ are the same method however „optimized“ version "
			+ "has faster execution time.")]
		public CannyImplementation CannyImplementationUsed
		{
			get => m_CannyImplementationUsed;
			set
			{
				if (value != m_CannyImplementationUsed)
				{
					m_CannyImplementationUsed = value;
					base.NotifyPropertyChange("CannyImplementationUsed");
				}
			}
		}

		[StoreAsUser]
		public bool EdgeTolerantMode
		{
			get => m_EdgeTolerantMode;
			set
			{
				if (value != m_EdgeTolerantMode)
				{
					m_EdgeTolerantMode = value;
					base.NotifyPropertyChange("EdgeTolerantMode");
				}
			}
		}


		public int NumberOfParallelFeedsInAlgorithms
		{
			get => m_NumberOfParallelFeedsInAlgorithms;
			set
			{
				if (value != m_NumberOfParallelFeedsInAlgorithms)
				{
					m_NumberOfParallelFeedsInAlgorithms = value;
					base.NotifyPropertyChange("NumberOfParallelFeedsInAlgorithms");
				}
			}
		}

		[Description("Number of BlobFilter Threads. Should be greater then available cores.")]
		public int NumberOfBlobFilterThreads
		{
			get => m_NumberOfBlobFilterThreads;
			set
			{
                // Bounded to 1..100 on assignment; the field initializer does not pass through
                // this setter.
                value = AuxMath.LimitValue(value, 1, 100);
                if (value != m_NumberOfBlobFilterThreads)
				{
					m_NumberOfBlobFilterThreads = value;
					base.NotifyPropertyChange("NumberOfBlobFilterThreads");
				}
			}
		}


		public int RepeatsInReferenceImage
		{
			get => m_RepeatsInReferenceImage;
			set
			{
                // Bounded to 3..6 on assignment. The field initializer of 2 does not pass through
                // this setter, so the getter returns 2 until a value is assigned.
                value = AuxMath.LimitValue(value, 3, 6);
                if (value != m_RepeatsInReferenceImage)
				{
					m_RepeatsInReferenceImage = value;
					base.NotifyPropertyChange(nameof(RepeatsInReferenceImage));
				}
			}
		}

		/// <summary>
		/// Derived on each read and has no notification of its own. Example: 4 repeats give 3.
		/// </summary>
		public int RepeatsInReferenceImageMinus1 => m_RepeatsInReferenceImage - 1;

		/// <summary>
		/// True when either factor differs from 1. Example: horizontal 2 with vertical 1 gives
		/// true; both 1 gives false.
		/// </summary>
		public bool SubsamplingIsEnabled => (m_DownsamplingHorizontal != 1) || (m_DownsamplingVertical != 1);

		[Description("Horizontal subsampling value for inspection. The values 1 or 2 are acceptable. " +
                                           "The value 1 means no horizontal subsampling will be done.")]
		public int SubsamplingHorizontal
		{
			get => m_DownsamplingHorizontal;
			set
			{
				if (value != m_DownsamplingHorizontal)
				{
					m_DownsamplingHorizontal = value;
					base.NotifyPropertyChange(nameof(SubsamplingHorizontal));
				}
			}
		}

		[Description("Vertical subsampling value for inspection. The values 1 to 4 are acceptable. " +
                                           "The value 1 means no vertical subsampling will be done.")]
		public int SubsamplingVertical
		{
			get => m_DownsamplingVertical;
			set
			{
				if (value != m_DownsamplingVertical)
				{
					m_DownsamplingVertical = value;
					base.NotifyPropertyChange(nameof(SubsamplingVertical));
				}
			}
		}

		#region RGB to Gray parameters interfaces
		/// <summary>
		/// With weighting on, the factors are 0.299, 0.587 and 0.114, which sum to 1.0; with it
		/// off, each channel gets one third. Either way a gray pixel with R=G=B=90 maps to 90. The
		/// factors are recomputed from the flag on each read.
		/// </summary>
		public double RGB_to_Grayscale_WeightForRedChannel => EnableRGBtoGrayWeightedAveraging ? (0.299) : (1.0/3.0);
		public double RGB_to_Grayscale_WeightForGreenChannel => EnableRGBtoGrayWeightedAveraging ? (0.587) : (1.0 / 3.0);
		public double RGB_to_Grayscale_WeightForBlueChannel => EnableRGBtoGrayWeightedAveraging ? (0.114) : (1.0 / 3.0);

		[Description("if enabled, the BGRA color to Gray conversion will use weighting values per channel for conversion" + 
			" (i.e. (R*0.299 + G*0.587 + B*0.114) / 3). Otherwise, each channel will have the same weight (i.e. (R+G+B) / 3).")]
		public bool EnableRGBtoGrayWeightedAveraging
		{
			get => m_EnableRGBtoGrayWeightedAveraging;
			set
			{
				if (value != m_EnableRGBtoGrayWeightedAveraging)
				{
					m_EnableRGBtoGrayWeightedAveraging = value;
					base.NotifyPropertyChange(nameof(EnableRGBtoGrayWeightedAveraging));
				}
			}
		}

		[Description("if enabled, the camera image will be blurred for the primary and secondary zones.\n" +
			"if disabled, overrides blurring settings for other zones such as TextInspection")]
		public bool EnableBlurring
		{
			get => m_EnableBlurring;
			set
			{
				if (value != m_EnableBlurring)
				{
					m_EnableBlurring = value;
					base.NotifyPropertyChange(nameof(EnableBlurring));
				}
			}
		}

		#endregion RGB to Gray parameters interfaces

		[Description("Number of repeats around a cylinder.")]
		[StoreAsUser]
		public int NumberOfCylinderRepeats
		{
			
			get => m_NumberOfCylinderRepeats;
			set
			{
				if (value != m_NumberOfCylinderRepeats)
				{
					m_NumberOfCylinderRepeats = value;
					base.NotifyPropertyChange(nameof(NumberOfCylinderRepeats));
				}
			}
		}

		[Description("Width of grid size for finding recurring defects.")]
		[StoreAsUser]
		public int RecurringDefectsGridSizeWidth
		{
			
			get => m_RecurringDefectsGridSizeWidth;
			set
			{
				if (value != m_RecurringDefectsGridSizeWidth)
				{
					m_RecurringDefectsGridSizeWidth = value;
					base.NotifyPropertyChange(nameof(RecurringDefectsGridSizeWidth));
				}
			}
		}

		[Description("Height of grid size for finding recurring defects.")]
		[StoreAsUser]
		public int RecurringDefectsGridSizeHeight
		{
			
			get => m_RecurringDefectsGridSizeHeight;
			set
			{
				if (value != m_RecurringDefectsGridSizeHeight)
				{
					m_RecurringDefectsGridSizeHeight = value;
					base.NotifyPropertyChange(nameof(RecurringDefectsGridSizeHeight));
				}
			}
		}
		
		/// <summary>
		/// True only when more than one repeat is kept and the minimum count is one the history can
		/// reach. Example: history 5 with minimum 3 gives true, and minimum 6 gives false. The
		/// defaults of 1 and 1 give false because the history is not above 1.
		/// </summary>
		public bool RecurringDefectsDetectionEnabled => RecurringDefectsHistory > 1 && MinNoRecurringDefectsInHistory <= RecurringDefectsHistory;
		
		[Description("Number of cylinder repeat history to be kept for finding a recurring defect.")]
		[StoreAsUser]
		public int RecurringDefectsHistory
		{
			
			get => m_RecurringDefectsHistory;
			set
			{
				if (value != m_RecurringDefectsHistory)
				{
					// The derived flag is captured before the field changes, so its notification
					// is raised only when the new history actually flips it.
					var oldPropertyValue = RecurringDefectsDetectionEnabled;
					m_RecurringDefectsHistory = value;
					base.NotifyPropertyChange(nameof(RecurringDefectsHistory));
					if (oldPropertyValue != RecurringDefectsDetectionEnabled)
						base.NotifyPropertyChange(nameof(RecurringDefectsDetectionEnabled));
				}
			}
		}

		[Description("Minimum number of found recurring defects for a specific grid location in order to be confirmed as a recurring defect.")]
		[StoreAsUser]
		public int MinNoRecurringDefectsInHistory
		{
			
			get => m_MinNoRecurringDefectsInHistory;
			set
			{
				if (value != m_MinNoRecurringDefectsInHistory)
				{
					// Follows the same order as RecurringDefectsHistory: the old derived flag is
					// read first and compared after the write.
					var oldPropertyValue = RecurringDefectsDetectionEnabled;
					m_MinNoRecurringDefectsInHistory = value;
					base.NotifyPropertyChange(nameof(MinNoRecurringDefectsInHistory));
					if (oldPropertyValue != RecurringDefectsDetectionEnabled)
						base.NotifyPropertyChange(nameof(RecurringDefectsDetectionEnabled));
				}
			}
		}



		public long StripedBitmapRingBufferLines
		{
			get => m_StripedBitmapRingBufferLines;
			set
			{
				// A value is a power of two exactly when ANDing it with itself minus one gives 0,
				// so 0, 1 and exact powers pass unchanged. Any other value is raised to the next
				// power: 100000 has its highest set bit at index 16 (65536), so it becomes 1
				// shifted left by 17, which is 131072. The bit search works on the value cast to
				// uint.
				var pwr2 = value - 1;
				if ((value & pwr2) != 0)
					value = 1 << (PInvoke.RtlFindMostSignificantBit((ulong)(uint)value) + 1);
				if (value != m_StripedBitmapRingBufferLines)
				{
					m_StripedBitmapRingBufferLines = value;
					base.NotifyPropertyChange("StripedBitmapRingBufferLines");
				}
			}
		}

		/// <summary>
		/// Reports this object as the single settings type InspectionSettings.
		/// </summary>
		public IEnumerable<SettingsType> Types => new[] {SettingsType.InspectionSettings};

		/// <summary>
		/// Has no backing field: the value is held by TubeSpeedAlgorithms.nqAlgorithms, so every
		/// instance reads and writes that one shared value. Changes made there directly raise no
		/// notification here.
		/// </summary>
		public bool Use24V8Erosion
		{
			get => TubeSpeedAlgorithms.nqAlgorithms.Use24V8Erosion;
			set
			{
				if (value != TubeSpeedAlgorithms.nqAlgorithms.Use24V8Erosion)
				{
					TubeSpeedAlgorithms.nqAlgorithms.Use24V8Erosion = value;
					base.NotifyPropertyChange(nameof(Use24V8Erosion));
				}
			}
		}

		/// <summary>
		/// The effective value is the stored request AND the license flag, and the setter compares
		/// against that effective value. When unlicensed, setting true stores true and notifies
		/// although the getter stays false, and setting false changes nothing. The extra
		/// notification covers NumberOfVisibleExtraLinesBeforeAndAfterRepeat, which depends on this
		/// value.
		/// </summary>
		[StoreAsUser]
		public bool UseCoarseInspection
		{
			get => m_UseCoarseInspection && m_LicensedCoarse;
			set
			{
				if (value != UseCoarseInspection)
				{
					m_UseCoarseInspection = value;
					base.NotifyPropertyChange(nameof(UseCoarseInspection));
					base.NotifyPropertyChange(nameof(NumberOfVisibleExtraLinesBeforeAndAfterRepeat));
				}
			}
		}

		/// <summary>
		/// Gated by m_LicensedFine in the same way coarse mode is gated; no other property here
		/// depends on it.
		/// </summary>
		[StoreAsUser]
		public bool UseFineInspection
		{
			get => m_UseFineInspection && m_LicensedFine;
			set
			{
				if (value != UseFineInspection)
				{
					m_UseFineInspection = value;
					base.NotifyPropertyChange(nameof(UseFineInspection));
				}
			}
		}

		/// <summary>
		/// Both license flags start true, so until Initialize succeeds the Use*Inspection getters
		/// reflect only the stored requests.
		/// </summary>
		private bool m_LicensedCoarse = true;
		private bool m_LicensedFine = true;
		/// <summary>
		/// The defaults are a 100 by 100 grid and one cylinder repeat. History and minimum both
		/// start at 1, which leaves RecurringDefectsDetectionEnabled false.
		/// </summary>
		private int m_RecurringDefectsGridSizeWidth = 100;
		private int m_RecurringDefectsGridSizeHeight = 100;
		private int m_NumberOfCylinderRepeats = 1;
		private int m_RecurringDefectsHistory = 1;
		private int m_MinNoRecurringDefectsInHistory = 1;
		

		/// <summary>
		/// Flat, non-notifying counterpart returned by Clone. Each IInspectionSettings member is a
		/// plain auto-property here, including the values that the outer class computes.
		/// </summary>
		private class CloneableInspectionSettings : BaseSettingsClone, IInspectionSettings
		{
			public int NumberOfVisibleExtraLinesBeforeAndAfterRepeat { get; set; }
			public long StripedBitmapRingBufferLines { get; set; }
			public CannyImplementation CannyImplementationUsed { get; set; }
			public bool Use24V8Erosion { get; set; }
			public int RepeatsInReferenceImage { get; set; }
            public int CameraIntersectionExclusionRegionRadius { get; set; }
            public int LaneIntersectionExclusionRegionRadius { get; set; }
            public bool AssertLaneDefectAreaSignalForStartingRepeat { get; set; }
            public int RepeatsInReferenceImageMinus1 { get; set; }
			public bool UseCoarseInspection { get; set; }
			public bool UseFineInspection { get; set; }
			public bool EdgeTolerantMode { get; set; }
			public int NumberOfParallelFeedsInAlgorithms { get; set; }
			public bool SubsamplingIsEnabled { get; set; }
			public int SubsamplingHorizontal { get; set; }
			public int SubsamplingVertical { get; set; }
			public double RGB_to_Grayscale_WeightForRedChannel { get; set; }
			public double RGB_to_Grayscale_WeightForGreenChannel { get; set; }
			public double RGB_to_Grayscale_WeightForBlueChannel { get; set; }
			public bool EnableRGBtoGrayWeightedAveraging { get; set; }
			public bool EnableBlurring { get; set; }
			public int RecurringDefectsGridSizeWidth { get; set; }
			public int RecurringDefectsGridSizeHeight { get; set; }
			public bool RecurringDefectsDetectionEnabled { get; set; }
			public int NumberOfCylinderRepeats { get; set; }
			public int RecurringDefectsHistory { get; set; }
			public int MinNoRecurringDefectsInHistory { get; set; }
			public bool GenerateDebugInspectionFeatureImages { get; set; }
			public bool GenerateDebugTeachingImages { get; set; }
			public bool GenerateDebugImages { get; set; }
			public int NumberOfBlobFilterThreads { get; set; }

			/// <summary>
			/// Same comparison as the outer FitsInBuffer, made against the clone's own stored line
			/// count.
			/// </summary>
			public bool FitsInBuffer(long lines) => StripedBitmapRingBufferLines >= lines;

		}
		}
}

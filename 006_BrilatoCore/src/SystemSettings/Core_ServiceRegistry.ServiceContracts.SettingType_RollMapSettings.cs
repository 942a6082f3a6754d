/*
 * Holds user-level roll map display settings, each property raising a change notification only
 * when its value changes. Initialize pulls the hardware settings, the user IO settings and the
 * license service from the global registries. The pixel-size properties read camera resolution
 * from the hardware settings, and AssignAs reads licenses and, through HandleObsoleteSettings,
 * writes to the user IO settings, so Initialize has to run before either. AssignAs copies a
 * user-scope IRollMapSettings source property by property, limits ShowFeaturesOnDefectLanes by
 * license, and then moves a legacy Metric value into the user IO settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;


using Brilato.Licensing;

using JalbeNix.ServiceRegistry;

using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern;

using TubeSystem.Objects;

using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core.SystemSettings
{
	[ObsoleteFileName("Core_JalbeNix.ServiceRegistry.ServiceContracts.SettingType[]_RollMapSettings.xml")]
	[ObsoleteFileName("Core_JalbeNix.ServiceRegistry.ServiceContracts.SettingsType[]_RollMapSettings.xml")]
	[StoreIn(StoreIn.User)]
	public class RollMapSettings : NotifyPropertyChanged, IRollMapSettings, IInitializableSettings, IAssignableSetting
	{
		public RollMapSettings()
		{
		}
		/// <summary>
		/// Returns a new single-element array on each read; this class answers only for the RollMap
		/// settings type.
		/// </summary>
		public IEnumerable<SettingsType> Types
		{
			get
			{
				return new SettingsType[] { SettingsType.RollMap };
			}
		}

		/// <summary>
		/// No range check is applied by the setter or by AssignAs, so a negative value such as this
		/// -60 default passes through unchanged.
		/// </summary>
		private int m_FlushIntervalSeconds = -60;
		private bool m_ShowCameraErrors = true;
		private double m_UserPreferredRepeatWidthInScreenPixel = 8;
		/// <summary>
		/// Both absolute thresholds start at 25 mm², and the relative factors start at 5 and 25;
		/// UseRelativeDefectSizeClassification starts as true.
		/// </summary>
		private int m_LargeSizeAbsoluteMM2 = 25;
		private int m_MediumSizeAbsoluteMM2 = 25;
		private bool m_UseRelativeDefectSizeClassification = true;
		private int m_LargeSizeFactor = 25;
		private int m_MediumSizeFactor = 5;
		private int m_AutoFullScaleMaximumNumberOfDefects = 1000;
		private bool m_AutoFullScaleEnabledOnStartUp = true;
		private bool m_IconizeOnInspectionOff = true;
		private bool m_HideWebDisplacementIndicator;
		private int m_MinimumVisualDefectSize = 2;
		private bool m_UseDynamicRollMap;
		private bool m_ShowFeaturesOnDefectLanes;
		private bool m_ShowBookmarkInfo;
		/// <summary>
		/// Direction and lane arrangement are free strings, compared with ordinal string equality
		/// in their setters, and nothing here limits them to particular values.
		/// </summary>
		private string m_RollmapDirection = "LeftToRight";
		private string m_LaneArrangement = "UpToDown";
		private bool m_AsyncRollmapWriting;
		private bool m_MirrorLaneNumbers;
		/// <summary>
		/// These two settings references, together with m_LicenseService, are filled only by
		/// Initialize and stay null until it has run.
		/// </summary>
		private IHardwareSettings m_HardwareSettings;
		private IUserIOSettings m_UserIOSettings;

		public string RollmapDirection
		{
			get { return m_RollmapDirection; }
			set
			{
				if (value != m_RollmapDirection)
				{
					m_RollmapDirection = value;
					NotifyPropertyChange(nameof(RollmapDirection));
				}
			}
		}

		public string LaneArrangement
		{
			get { return m_LaneArrangement; }
			set
			{
				if (value != m_LaneArrangement)
				{
					m_LaneArrangement = value;
					NotifyPropertyChange(nameof(LaneArrangement));
				}
			}
		}

		public bool HideWebDisplacementIndicator
		{
			get { return m_HideWebDisplacementIndicator; }
			set
			{
				if (value != m_HideWebDisplacementIndicator)
				{
					m_HideWebDisplacementIndicator = value;
					NotifyPropertyChange(nameof(HideWebDisplacementIndicator));
				}
			}
		}

		public bool AsyncRollmapWriting
		{
			get { return m_AsyncRollmapWriting; }
			set
			{
				if(value != m_AsyncRollmapWriting)
				{
					m_AsyncRollmapWriting = value;
					NotifyPropertyChange(nameof(AsyncRollmapWriting));
				}
			}
		}

		// For instance: 
		// Image   = 2x2 camera pixels
		// Defects = 1x1 original camera pixel -> display 4 pixel to corresponding bin
		//  2x2 = 1x1 * 2 * 2 -> Display
		public int MinimumVisualDefectSize
		{
			get { return m_MinimumVisualDefectSize; }
			set
			{
				if (value != m_MinimumVisualDefectSize)
				{
					m_MinimumVisualDefectSize = value;
					NotifyPropertyChange(nameof(MinimumVisualDefectSize));
				}
			}
		}

		public bool IconizeOnInspectionOff
		{
			get { return m_IconizeOnInspectionOff; }
			set
			{
				if (value != m_IconizeOnInspectionOff)
				{
					m_IconizeOnInspectionOff = value;
					NotifyPropertyChange(nameof(IconizeOnInspectionOff));
				}
			}
		}

		public bool AutoFullScaleEnabledOnStartUp
		{
			get { return m_AutoFullScaleEnabledOnStartUp; }
			set
			{
				if (value != m_AutoFullScaleEnabledOnStartUp)
				{
					m_AutoFullScaleEnabledOnStartUp = value;
					NotifyPropertyChange(nameof(AutoFullScaleEnabledOnStartUp));
				}
			}
		}

		public int AutoFullScaleMaximumNumberOfDefects
		{
			get { return m_AutoFullScaleMaximumNumberOfDefects; }
			set
			{
				if (value != m_AutoFullScaleMaximumNumberOfDefects)
				{
					m_AutoFullScaleMaximumNumberOfDefects = value;
					NotifyPropertyChange(nameof(AutoFullScaleMaximumNumberOfDefects));
				}
			}
		}

		public int MinimumUpdateIntervalInMilliseconds
		{
			// Has no backing field in this class: it reads and writes
			// DefectsData.MinimumLiveUpdateIntervalInMilliseconds directly, so setting it raises
			// no PropertyChanged here and the value is shared with any other user of that member.
			get { return DefectsData.MinimumLiveUpdateIntervalInMilliseconds; }
			set { DefectsData.MinimumLiveUpdateIntervalInMilliseconds = value; }
		}

		public int MediumSizeFactor
		{
			get { return m_MediumSizeFactor; }
			set
			{
				if (value != m_MediumSizeFactor)
				{
					m_MediumSizeFactor = value;
					NotifyPropertyChange(nameof(MediumSizeFactor));
				}
			}
		}

		public int LargeSizeFactor
		{
			get { return m_LargeSizeFactor; }
			set
			{
				if (value != m_LargeSizeFactor)
				{
					m_LargeSizeFactor = value;
					NotifyPropertyChange(nameof(LargeSizeFactor));
				}
			}
		}

		/// <inheritdoc />
		public bool UseRelativeDefectSizeClassification
		{
			get { return m_UseRelativeDefectSizeClassification; }
			set
			{
				if (value != m_UseRelativeDefectSizeClassification)
				{
					m_UseRelativeDefectSizeClassification = value;
					NotifyPropertyChange(nameof(UseRelativeDefectSizeClassification));
				}
			}
		}

		/// <inheritdoc />
		public int MediumSizeAbsoluteMM2
		{
			get { return m_MediumSizeAbsoluteMM2; }
			set
			{
				if (value != m_MediumSizeAbsoluteMM2)
				{
					m_MediumSizeAbsoluteMM2 = value;
					NotifyPropertyChange(nameof(MediumSizeAbsoluteMM2));
				}
			}
		}

		/// <inheritdoc />
		public int LargeSizeAbsoluteMM2
		{
			get { return m_LargeSizeAbsoluteMM2; }
			set
			{
				if (value != m_LargeSizeAbsoluteMM2)
				{
					m_LargeSizeAbsoluteMM2 = value;
					NotifyPropertyChange(nameof(LargeSizeAbsoluteMM2));
				}
			}
		}

		/// <inheritdoc />
		public int MediumSizeAbsolutePX
		{
			get
			{
				// Converts the mm² threshold into a pixel area by dividing by the area of one
				// camera pixel; for example, 25 mm² at 0.5 mm resolution gives 25 / 0.25 = 100
				// pixels, and the int cast drops any fraction. m_HardwareSettings is set only by
				// Initialize, so this must not be read before that.
				return (int)(MediumSizeAbsoluteMM2 / (m_HardwareSettings.StripeCameraResolutionMM * m_HardwareSettings.StripeCameraResolutionMM));
			}
		}

		/// <inheritdoc />
		public int LargeSizeAbsolutePX
		{
			get
			{
				// Same conversion as MediumSizeAbsolutePX, applied to the large threshold.
				return (int)(LargeSizeAbsoluteMM2 / (m_HardwareSettings.StripeCameraResolutionMM * m_HardwareSettings.StripeCameraResolutionMM));
			}
		}

		public double UserPreferredRepeatWidthInScreenPixel
		{
			get { return m_UserPreferredRepeatWidthInScreenPixel; }
			set
			{
				if (value != m_UserPreferredRepeatWidthInScreenPixel)
				{
					m_UserPreferredRepeatWidthInScreenPixel = value;
					NotifyPropertyChange(nameof(UserPreferredRepeatWidthInScreenPixel));
				}
			}
		}

		public int FlushIntervalSeconds
		{
			get { return m_FlushIntervalSeconds; }
			set
			{
				if (m_FlushIntervalSeconds != value)
				{
					m_FlushIntervalSeconds = value;
					NotifyPropertyChange(nameof(FlushIntervalSeconds));
				}
			}
		}

		public bool UseDynamicRollMap
		{
			get { return m_UseDynamicRollMap; }
			set
			{
				if (value != m_UseDynamicRollMap)
				{
					m_UseDynamicRollMap = value;
					NotifyPropertyChange(nameof(UseDynamicRollMap));
				}
			}
		}

		public bool ShowCameraErrors
		{
			get { return m_ShowCameraErrors; }
			set
			{
				if (m_ShowCameraErrors != value)
				{
					m_ShowCameraErrors = value;
					NotifyPropertyChange(nameof(ShowCameraErrors));
				}
			}
		}

		public bool ShowFeaturesOnDefectLanes
		{
			get { return m_ShowFeaturesOnDefectLanes; }
			set
			{
				if (value != m_ShowFeaturesOnDefectLanes)
				{
					m_ShowFeaturesOnDefectLanes = value;
					NotifyPropertyChange(nameof(ShowFeaturesOnDefectLanes));
				}
			}
		}
		public bool ShowBookmarkInfo
		{
			get { return m_ShowBookmarkInfo; }
			set
			{
				if (value != m_ShowBookmarkInfo)
				{
					m_ShowBookmarkInfo = value;
					NotifyPropertyChange(nameof(ShowBookmarkInfo));
				}
			}
		}

		public bool MirrorLaneNumbers
		{
			get { return m_MirrorLaneNumbers; }
			set
			{
				if (value != m_MirrorLaneNumbers)
				{
					m_MirrorLaneNumbers = value;
					NotifyPropertyChange(nameof(MirrorLaneNumbers));
				}
			}
		}
		/// <summary>
		/// Copies every roll map property from the source except Types and the derived pixel sizes;
		/// ShowFeaturesOnDefectLanes is copied separately, under a license condition.
		/// </summary>
		public void AssignAs(object source, StoreIn storeIn)
		{
			// Only a user-scope assignment copies anything; any other StoreIn value leaves this
			// object unchanged.
			if (storeIn == StoreIn.User)
			{
				if (source is IRollMapSettings rollMapSource)
				{
					// Each copy goes through its setter, so only properties whose value differs
					// from the source raise a change notification.
					AutoFullScaleEnabledOnStartUp = rollMapSource.AutoFullScaleEnabledOnStartUp;
					AutoFullScaleMaximumNumberOfDefects = rollMapSource.AutoFullScaleMaximumNumberOfDefects;
					FlushIntervalSeconds = rollMapSource.FlushIntervalSeconds;
					HideWebDisplacementIndicator = rollMapSource.HideWebDisplacementIndicator;
					IconizeOnInspectionOff = rollMapSource.IconizeOnInspectionOff;
					LaneArrangement = rollMapSource.LaneArrangement;
					LargeSizeAbsoluteMM2 = rollMapSource.LargeSizeAbsoluteMM2;
					LargeSizeFactor = rollMapSource.LargeSizeFactor;
					MediumSizeAbsoluteMM2 = rollMapSource.MediumSizeAbsoluteMM2;
					MediumSizeFactor = rollMapSource.MediumSizeFactor;
					MinimumUpdateIntervalInMilliseconds = rollMapSource.MinimumUpdateIntervalInMilliseconds;
					MinimumVisualDefectSize = rollMapSource.MinimumVisualDefectSize;
					RollmapDirection = rollMapSource.RollmapDirection;
					UseRelativeDefectSizeClassification = rollMapSource.UseRelativeDefectSizeClassification;
					UserPreferredRepeatWidthInScreenPixel = rollMapSource.UserPreferredRepeatWidthInScreenPixel;
					UseDynamicRollMap = rollMapSource.UseDynamicRollMap;
					ShowCameraErrors = rollMapSource.ShowCameraErrors;
					ShowBookmarkInfo = rollMapSource.ShowBookmarkInfo;
					AsyncRollmapWriting = rollMapSource.AsyncRollmapWriting;
					MirrorLaneNumbers = rollMapSource.MirrorLaneNumbers;

					// m_LicenseService is set only by Initialize, so this step relies on
					// Initialize having run first.
					bool isConnectLicenceAvailable =
						m_LicenseService.IsLicenseFeatureEnabled(Licenses.CountBarcodeAsDefect) ||
						m_LicenseService.IsLicenseFeatureEnabled(Licenses.CountDeltaEAsDefect) ||
						m_LicenseService.IsLicenseFeatureEnabled(Licenses.NumberingModuleAvailable) ||
						m_LicenseService.IsLicenseFeatureEnabled(Licenses.MeasurementModuleAvailable);
					// A source value of true survives only when at least one of the four feature
					// licenses is enabled; with none of them enabled, true from the source becomes
					// false here.
					ShowFeaturesOnDefectLanes = rollMapSource.ShowFeaturesOnDefectLanes && isConnectLicenceAvailable;
				}
				// Runs after the property copies, and also runs for a user-scope source that is
				// not an IRollMapSettings, because HandleObsoleteSettings does its own type check.
				HandleObsoleteSettings(source);
			}
		}

		/// <inheritdoc />
		public bool Initialized
		{
			get
			{
				// All three dependencies must be present; if any lookup returned null, the next
				// Initialize call tries all three again.
				return m_HardwareSettings != null && m_UserIOSettings != null && m_LicenseService != null;
			}
		}
		private ILicenseService m_LicenseService;
		/// <inheritdoc />
		public void Initialize()
		{
			// Returns early only when all three references are set; otherwise every reference is
			// fetched again, overwriting any that were already present.
			if (Initialized)
				return;
			// The as-casts yield null for a registry entry of another type, which leaves
			// Initialized false.
			m_HardwareSettings = Settings[SettingsType.Hardware] as IHardwareSettings;
			m_UserIOSettings = Settings[SettingsType.UserIO] as IUserIOSettings;
			m_LicenseService = ServiceExtensions.Services[ServiceType.Licensing] as ILicenseService;
		}

		/// <summary>
		/// Handle obsolete settings that were replaced with new settings.
		/// This should be called at the end of assign as.
		/// </summary>
		private void HandleObsoleteSettings(object source)
		{
			// Only a concrete RollMapSettings has the legacy Metric property, so other
			// IRollMapSettings sources are skipped here.
			if (source is RollMapSettings rollMapSource2)
			{
				// Save old Metric setting into new location
				if (rollMapSource2.Metric != null)
				{
					// A non-null legacy value is written into the user IO settings held in
					// m_UserIOSettings after Initialize; this object's Metric is then reset to
					// null, its declared default.
					m_UserIOSettings.Metric = (bool)rollMapSource2.Metric;
					Metric = null;
				}
			}
		}

		/// <summary>
		/// Nullable so that null means there is nothing to migrate; HandleObsoleteSettings copies
		/// any other value into the user IO settings.
		/// </summary>
		[DefaultValue(null)]
		[Obsolete("Moved to UserIOSettings. Use 'SettingsType.UserIO' from SettingsService.")]
		public bool? Metric { get; set; }
	}
}

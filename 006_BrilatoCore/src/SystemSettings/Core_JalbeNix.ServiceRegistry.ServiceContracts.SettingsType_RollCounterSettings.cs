/*
 * Holds machine-level counter settings for rolls and for roll-length display, each as a property
 * that raises a change notification only when its value really changes. One instance answers for
 * two settings types. Initialize looks up the licensing service in the global service registry and
 * then switches off each count-as-defect option whose license feature is not enabled, so values
 * loaded from storage cannot keep an unlicensed option on. Initialized reports whether that lookup
 * found a license service.
 */
using System.Collections.Generic;
using System.ComponentModel;


using JalbeNix.ServiceRegistry;

using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern;

using static JalbeNix.ServiceRegistry.ServiceExtensions;


namespace Brilato.Core.SystemSettings
{
	/// <summary>
	/// Marked for machine-level storage, whereas the roll map and roll map color settings in this
	/// document are marked for user-level storage.
	/// </summary>
	[StoreIn(StoreIn.Machine)]
	public class RollCounterSettings : NotifyPropertyChanged, IRollCounterSettings, IRollLengthVisualizingSettings, IInitializableSettings
	{
		/// <summary>
		/// Builds a fresh two-element array on each read, so this one instance serves both the
		/// RollCounter and the RollLengthVisualizing settings types.
		/// </summary>
		public IEnumerable<SettingsType> Types
		{
			get
			{
				return new SettingsType[]
					   {
						   SettingsType.RollCounter,
						   SettingsType.RollLengthVisualizing,
					   };
			}
		}

		private bool m_GoodCountStopEnabled;
		/// <summary>
		/// Starting threshold of 1000, kept until a stored value is assigned through the setter;
		/// the setter applies no range check.
		/// </summary>
		private int m_TotalRepeatCountStop = 1000;
		private bool m_TotalRepeatCountStopEnabled;
		private LaneDefectSize m_TubeScanCounterFilter = LaneDefectSize.S;
		private bool m_ShowImages;
		private bool m_ShowLength;
		private bool m_CountGood;
		private bool m_CountNotinspectedAsDefect;

		public bool ShowImages
		{
			get { return m_ShowImages; }
			// Every setter in this class follows this pattern: assigning the current value does
			// nothing, so listeners get PropertyChanged only on a real change.
			set
			{
				if (value != m_ShowImages)
				{
					m_ShowImages = value;
					NotifyPropertyChange(nameof(ShowImages));
				}
			}
		}

		public bool ShowLength
		{
			get { return m_ShowLength; }
			set
			{
				if (value != m_ShowLength)
				{
					m_ShowLength = value;
					NotifyPropertyChange(nameof(ShowLength));
				}
			}
		}

		public bool CountGood
		{
			get { return m_CountGood; }
			set
			{
				if (value != m_CountGood)
				{
					m_CountGood = value;
					NotifyPropertyChange(nameof(CountGood));
				}
			}
		}

		public bool CountNotInspectedAsDefect
		{
			get { return m_CountNotinspectedAsDefect; }
			set
			{
				if (value != m_CountNotinspectedAsDefect)
				{
					m_CountNotinspectedAsDefect = value;
					NotifyPropertyChange(nameof(CountNotInspectedAsDefect));
				}
			}
		}

		[Description("TotalRepeatCountStop is used as a general counter threshold, not just for the repeat counter, but also for the label counter, the good repeat counter and the good label counter.")]
		public int TotalRepeatCountStop
		{
			get { return m_TotalRepeatCountStop; }
			set
			{
				if (value != m_TotalRepeatCountStop)
				{
					m_TotalRepeatCountStop = value;
					NotifyPropertyChange(nameof(TotalRepeatCountStop));
				}
			}
		}

		public bool GoodCountStopEnabled
		{
			get { return m_GoodCountStopEnabled; }
			set
			{
				if (value != m_GoodCountStopEnabled)
				{
					m_GoodCountStopEnabled = value;
					NotifyPropertyChange(nameof(GoodCountStopEnabled));
				}
			}
		}

		[Description("TotalRepeatCountStopEnabled is now used as a general flag, not just for the repeat counter, but also for the label counter. Its name should be TotalCountStopEnabled now, but is left as TotalRepeatCountStopEnabled for backward compatiblity.")]
		public bool TotalRepeatCountStopEnabled
		{
			get { return m_TotalRepeatCountStopEnabled; }
			set
			{
				if (value != m_TotalRepeatCountStopEnabled)
				{
					m_TotalRepeatCountStopEnabled = value;
					NotifyPropertyChange(nameof(TotalRepeatCountStopEnabled));
				}
			}
		}

		public LaneDefectSize TubeScanCounterFilter
		{
			get { return m_TubeScanCounterFilter; }
			set
			{
				if (value != m_TubeScanCounterFilter)
				{
					m_TubeScanCounterFilter = value;
					NotifyPropertyChange(nameof(TubeScanCounterFilter));
				}
			}
		}

		/// <summary>
		/// Each of these four flags is declared next to its property, and Initialize can force any
		/// of them off when its license feature is missing.
		/// </summary>
		private bool m_CountMeasurementAsDefect;
		public bool CountMeasurementAsDefect
		{
			get { return m_CountMeasurementAsDefect; }
			set
			{
				if (m_CountMeasurementAsDefect != value)
				{
					m_CountMeasurementAsDefect = value;
					// Notifies with a string literal rather than nameof, so renaming the property
					// also means updating this text.
					NotifyPropertyChange("CountMeasurementAsDefect");
				}
			}
		}
		private bool m_CountDeltaEAsDefect;
		public bool CountDeltaEAsDefect
		{
			get { return m_CountDeltaEAsDefect; }
			set
			{
				if (m_CountDeltaEAsDefect != value)
				{
					m_CountDeltaEAsDefect = value;
					NotifyPropertyChange("CountDeltaEAsDefect");
				}
			}
		}

		private bool m_CountBarcodeAsDefect;
		public bool CountBarcodeAsDefect
		{
			get { return m_CountBarcodeAsDefect; }
			set
			{
				if (m_CountBarcodeAsDefect != value)
				{
					m_CountBarcodeAsDefect = value;
					NotifyPropertyChange("CountBarcodeAsDefect");
				}
			}
		}

		private bool m_CountNumberingAsDefect;
		public bool CountNumberingAsDefect
		{
			get { return m_CountNumberingAsDefect; }
			set
			{
				if (m_CountNumberingAsDefect != value)
				{
					m_CountNumberingAsDefect = value;
					NotifyPropertyChange("CountNumberingAsDefect");
				}
			}
		}

		private ILicenseService m_LicenseService;
		/// <inheritdoc />
		public bool Initialized => m_LicenseService != null;

		/// <inheritdoc />
		public void Initialize()
		{
			// The as-cast yields null when the registry entry is not an ILicenseService, which
			// leaves Initialized false and skips every license check below; a later call repeats
			// the lookup and the checks.
			m_LicenseService = ServiceExtensions.Services[ServiceType.Licensing] as ILicenseService;
			if(Initialized)
			{
				// Clearing goes through the setters, so a notification fires only for flags that
				// were on; for example, a stored CountBarcodeAsDefect of true without that license
				// becomes false and raises one change event, while flags already false stay
				// silent.
				if(!m_LicenseService.IsLicenseFeatureEnabled(Licenses.CountBarcodeAsDefect))
				{
					CountBarcodeAsDefect = false;
				}
				if(!m_LicenseService.IsLicenseFeatureEnabled(Licenses.CountDeltaEAsDefect))
				{
					CountDeltaEAsDefect = false;
				}
				// Measurement and numbering flags are gated by module-availability features rather
				// than by features named after the flag.
				if(!m_LicenseService.IsLicenseFeatureEnabled(Licenses.MeasurementModuleAvailable))
				{
					CountMeasurementAsDefect = false;
				}
				if(!m_LicenseService.IsLicenseFeatureEnabled(Licenses.NumberingModuleAvailable))
				{
					CountNumberingAsDefect = false;
				}
			}
		}
	}
}

using System;
using System.Linq;
using NLog;
using JalbeNix.ServiceRegistry;

namespace Brilato.Licensing
{
	/// <summary>
	/// Exposes the features of the installed license. Until a license is installed, every query
	/// returns its "not licensed" value: false, -1, Disabled or an empty string.
	/// </summary>
	public class LicenseService : IInitializableService, ILicenseService
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Only the lowest and highest enum values are kept, so the range checks accept an
		/// undefined value that lies between them.
		/// </summary>
		private static Licenses s_firstLicense = ((Licenses[])Enum.GetValues(typeof(Licenses))).Cast<Licenses>().Min();
		private static Licenses s_lastLicense = ((Licenses[])Enum.GetValues(typeof(Licenses))).Cast<Licenses>().Max();

		private static LicenseType s_firstLicenseType = ((LicenseType[])Enum.GetValues(typeof(LicenseType))).Cast<LicenseType>().Min();
		private static LicenseType s_lastLicenseType = ((LicenseType[])Enum.GetValues(typeof(LicenseType))).Cast<LicenseType>().Max();

		private bool m_initialized = false;

		private bool m_licenseInstalled = false;

		public LicenseService()
		{
			this.Register();
		}

		public void Initialize()
		{
			if (m_initialized)
			{
				return;
			}

			// Use the license manager to initialize our nqLicenseService from it.
			var cameras = this.GetRegistry()[ServiceType.HWCameraService] as ISerialNumberService;
			// Without a camera service m_initialized stays false, so a later Initialize call tries
			// again.
			if (cameras != null)
			{
				try
				{
					// Install license
					m_licenseInstalled = tsLicense.InstallLicense(cameras.CameraSerialNumbers);
				}
				catch (Exception ex)
				{
					// Broken license file!
					logger.Warn(ex, "Broken license file!");
				}
				// An exception during installation leaves m_licenseInstalled false, so that case
				// also ends up in the warning branch.
				if (m_licenseInstalled)
				{
					// A valid License is available. Log license details.
					logger.Info("Customer: {0}", LicenseCustomer);
					logger.Info("Serialnumber: {0}", LicenseSystemSN);
					logger.Info("Project: {0}", LicenseProject);
					logger.Info("License ID: {0}", LicenseID);
				}
				else
				{
					// No valid licence file
					logger.Warn("No valid license file available!");
				}
				// This is set even when no license was found. Later calls then return at once, so
				// a license file added afterwards is not picked up by this instance.
				m_initialized = true;
			}
		}

		public bool Initialized { get { return m_initialized; } }

		public ServiceType ServiceType { get { return ServiceType.ILicenseService; } }

		/// <summary>
		/// Returns true, if there is a valid license file installed.
		/// </summary>
		public bool IsValid
		{
			get
			{
				return m_licenseInstalled;
			}
		}

		/// <summary>
		/// The customer the product licence is assigned to.
		/// </summary>
		public string LicenseCustomer { get { return m_licenseInstalled ? tsLicense.FeatureProtection.Customer : string.Empty; } }

		/// <summary>
		/// The serial number given in the tubeAnalyst system the product licence is assigned to.
		/// </summary>
		public string LicenseSystemSN { get { return m_licenseInstalled ? tsLicense.FeatureProtection.SystemSN : string.Empty; } }

		/// <summary>
		/// The project number of the contract, the tubeAnalyst supplyment is assigned to.
		/// </summary>
		public string LicenseProject { get { return m_licenseInstalled ? tsLicense.FeatureProtection.Project : string.Empty; } }

		/// <summary>
		/// The ID found in the licence file.
		/// </summary>
		public string LicenseID { get { return m_licenseInstalled ? tsLicense.InstallationCode : string.Empty; } }

		/// <summary>
		/// Returns whether the feature is enabled (True), or not (False).
		/// </summary>
		/// <param name="feature">The feature.</param>
		/// <returns></returns>
		public bool IsLicenseFeatureEnabled(Licenses feature)
		{
			if (!LicenseRequestValid(feature))
			{
				return false;
			}

			object o = GetPropertyValue("Enabled", feature);
			if (o == null)
			{
				return false;
			}
			// The property must be a bool; any other type throws InvalidCastException.
			return (bool)o;
		}

		/// <summary>
		/// Returns the available days for the feature.
		/// </summary>
		/// <param name="feature">The feature.</param>
		/// <returns>DaysAvailable for the feature, or -1 when requested feature was not found</returns>
		public int LicenseFeatureDaysAvailable(Licenses feature)
		{
			if (!LicenseRequestValid(feature))
			{
				return -1;
			}

			object o = GetPropertyValue("DaysAvailable", feature);
			if (o == null)
			{
				return -1;
			}

			// The property must be an int; any other type throws InvalidCastException.
			return (int)o;
		}

		/// <summary>
		/// Returns time limit, counted limit or unlimited.
		/// </summary>
		/// <param name="feature">The feature.</param>
		/// <returns>Type of the requested license.</returns>
		public LicenseType GetLicenseType(Licenses feature)
		{
			if (!LicenseRequestValid(feature))
			{
				return LicenseType.Disabled;
			}

			// The raw indexer value is checked against the enum range before it is returned.
			LicenseType type = (LicenseType)tsLicense.FeatureProtection[(int)feature];
			if ((int)type < (int)s_firstLicenseType || (int)type > (int)s_lastLicenseType)
			{
				logger.Warn("Unknown License type '{0}' returned. Assuming disabled.", (int)type);
				return LicenseType.Disabled;
			}

			return type;
		}

		/// <summary>
		/// Verifies if the license request can be handled.
		/// </summary>
		/// <param name="feature">Reqeusted license feature.</param>
		/// <returns>True if license feature is part of the license file, false otherwise.</returns>
		private bool LicenseRequestValid(Licenses feature)
		{
			if (!m_licenseInstalled)
			{
				return false;
			}

			if ((int)feature < (int)s_firstLicense || (int)feature > (int)s_lastLicense)
			{
				return false;
			}

			// A feature must lie below both the maximum feature count and the configured feature
			// count of the loaded license.
			if (tsLicense.FeatureProtection.MaxFeatures <= (int)feature)
			{
				return false;
			}

			if (tsLicense.FeatureProtection.ConfiguredFeatures <= (int)feature)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns the value of the property with the given prefix for the feature.
		/// </summary>
		/// <param name="prefix">The property name prefix.</param>
		/// <param name="feature">The feature.</param>
		/// <returns></returns>
		private object GetPropertyValue(string prefix, Licenses feature)
		{
			// The suffix is padded to four digits: "Enabled" with feature 7 gives "Enabled0007",
			// and numbers above 9999 keep all their digits.
			string name = string.Format("{0}{1:#0000}", prefix, (int)feature);

			System.Reflection.PropertyInfo pi = tsLicense.FeatureProtection.GetType().GetProperty(name);

			// The lookup finds public instance properties of the runtime type, so the loaded
			// license class decides which features exist.
			if (pi != null)
				return pi.GetValue(tsLicense.FeatureProtection, null);

			logger.Warn("Requested Property {0} not found.", name);
			return null;
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brilato.Licensing;
using NLog;
using TubeScanProtection;

namespace TubeBase
{
    /// <summary>
    /// The old licence: a *TubeScan.lic file in one directory, an encrypted assembly that one of the
    /// licence IDs opens. Read so that LicenseTool can migrate it to a signed licence.
    /// </summary>
    public class BaseLicenseService : ILicenseService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private nqIFeatureProtection m_Protection;

        /// <summary>
        /// Tries each ID on each licence file of the directory, newest file first.
        /// </summary>
        public void InstallLicense(string[] ids, string dir)
        {
            var files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*TubeScan.lic").OrderByDescending(File.GetLastWriteTime).ToArray() : new string[0];
            foreach (var id in ids)
            {
                foreach (var file in files)
                {
                    try
                    {
                        m_Protection = nqProtectedInterface.InstallProtectedInterfaceFrom(file, id);
                        LicenseID = id;
                        // The old licence holds no dates; the file's time stands for both.
                        ProductionDate = ModificationDate = File.GetLastWriteTimeUtc(file);
                        return;
                    }
                    catch (Exception ex)
                    {
                        logger.Info(ex, "Couldn't load license file {0} with LicenseID '{1}'", file, id);
                    }
                }
            }
        }

        public bool IsValid => m_Protection != null;

        public string LicenseCustomer => m_Protection?.Customer ?? string.Empty;

        public string LicenseProject => m_Protection?.Project ?? string.Empty;

        public string LicenseSystemSN => m_Protection?.SystemSN ?? string.Empty;

        public string LicenseID { get; private set; } = string.Empty;

        public string FileName => m_Protection?.FileWithPath ?? string.Empty;

        public ILicense License => null;

        public DateTime ProductionDate { get; private set; }

        public DateTime ModificationDate { get; private set; }

        public bool IsLicenseFeatureEnabled(Licenses feature) => RequestValid(feature) && GetPropertyValue("Enabled", feature) is bool enabled && enabled;

        /// <summary>
        /// -1 when the feature is not in the licence.
        /// </summary>
        public int LicenseFeatureDaysAvailable(Licenses feature) => RequestValid(feature) && GetPropertyValue("DaysAvailable", feature) is int days ? days : -1;

        public LicenseType GetLicenseType(Licenses feature)
        {
            if (!RequestValid(feature))
                return LicenseType.Disabled;
            var type = (LicenseType)m_Protection[(int)feature];
            if (!Enum.IsDefined(typeof(LicenseType), type))
            {
                logger.Warn("Unknown License type '{0}' returned. Assuming disabled.", (int)type);
                return LicenseType.Disabled;
            }
            return type;
        }

        /// <summary>
        /// Each enabled feature, until DateTime.MaxValue when it never expires, else until today
        /// plus its days available.
        /// </summary>
        public IEnumerable<(Licenses license, DateTime expiryDate)> AvailableLicenses =>
            from Licenses l in Enum.GetValues(typeof(Licenses))
            where IsLicenseFeatureEnabled(l)
            select (l, GetLicenseType(l) == LicenseType.NeverExpires ? DateTime.MaxValue : DateTime.UtcNow.Date.AddDays(LicenseFeatureDaysAvailable(l)));

        private bool RequestValid(Licenses feature) =>
            m_Protection != null && (int)feature >= 0 && (int)feature < m_Protection.MaxFeatures && (int)feature < m_Protection.ConfiguredFeatures;

        private object GetPropertyValue(string prefix, Licenses feature)
        {
            var name = string.Format("{0}{1:#0000}", prefix, (int)feature);
            var property = m_Protection.GetType().GetProperty(name);
            if (property == null)
                logger.Warn("Requested Property {0} not found.", name);
            return property?.GetValue(m_Protection, null);
        }
    }
}

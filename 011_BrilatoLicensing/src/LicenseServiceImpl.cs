/*
 * Answers feature queries for one loaded license. The constructors decide IsValid once. The
 * signature check must have passed, and ModificationDate must lie before the moment the service
 * was created. When serial numbers are given, one of them must also match a license ID, ignoring
 * case and surrounding spaces. Every expiry decision compares against that same creation instant,
 * m_LoadedAt, not the current clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brilato.Licensing
{
    public class LicenseServiceImpl : ILicenseService
    {
        /// <summary>
        /// Field initialisers run before this body, so m_LoadedAt is already set for the
        /// comparison, and a license whose stored day is later than now is rejected. An empty
        /// serial number list leaves the service invalid.
        /// </summary>
        public LicenseServiceImpl(ILicense lic, IEnumerable<String> serialNumbers)
        {
            m_License = lic;
            IsValid = m_License.IsValid && m_License.ModificationDate < m_LoadedAt;
            // the service is only valid if one of the serial numbers is specified in the license
            foreach (var sn in serialNumbers)
            {
                var usn = sn.ToLower().Trim();
                foreach (var l in m_License.LicenseIDs)
                {
                    var lusn = l.ToLower().Trim();
                    // A match returns early and keeps the IsValid computed above, which may
                    // already be false.
                    if (usn == lusn)
                    {
                        return;
                    }
                }
            }
            // no serial number found
            IsValid = false;
        }

        /// <summary>
        /// Skips the serial number check entirely; only the signature and the date decide.
        /// </summary>
        public LicenseServiceImpl(ILicense lic)
        {
            m_License = lic;
            IsValid = lic.IsValid && lic.ModificationDate < m_LoadedAt;
        }
        public String LicenseCustomer { get { return m_License.LicenseCustomer; } }

        public String LicenseProject { get { return m_License.LicenseProject; } }

        public String LicenseSystemSN { get { return m_License.LicenseSystemSN; } }
        /// <summary>
        /// The ID that sorts first after lowercasing and trimming, returned as stored; empty when
        /// the license has none.
        /// </summary>
        public string LicenseID => m_License.LicenseIDs.OrderBy(x => x.ToLower().Trim()).FirstOrDefault() ?? string.Empty;

        public bool IsValid { get; private set; }

        public String FileName { get; internal set; } = string.Empty;

        public ILicense License => m_License;

        /// <summary>
        /// Iterator: IsValid is read when enumeration starts, and an invalid service yields
        /// nothing.
        /// </summary>
        public IEnumerable<(Licenses license, DateTime expiryDate)> AvailableLicenses
        {
            get
            {
                if (IsValid)
                    foreach (var l in m_License.Licenses.Keys)
                        if (m_License.Licenses[l] != DateTime.MinValue)
                            yield return (l, m_License.Licenses[l]);
            }
        }

        public DateTime ProductionDate => m_License.ProductionDate;

        public DateTime ModificationDate => m_License.ModificationDate;

        public LicenseType GetLicenseType(Licenses feature)
        {
            if (!IsValid)
                return LicenseType.Disabled;
            if (m_License.Licenses.TryGetValue(feature, out var date))
            {
                // The file keeps days only: DateTime.MaxValue reads back as its date.
                if (date >= DateTime.MaxValue.Date)
                    return LicenseType.NeverExpires;
                else if (date == DateTime.MinValue)
                    return LicenseType.Disabled;
                else
                    return LicenseType.WithExpirationDate;
            }
            else
                return LicenseType.Disabled;
        }

        /// <summary>
        /// Expiry dates are day-only and compared with the load instant. A feature whose day is
        /// still ahead counts as enabled; one stored for the current day reads as midnight and is
        /// already past.
        /// </summary>
        public bool IsLicenseFeatureEnabled(Licenses feature)
        {
            if (!IsValid)
                return false;
            if (m_License.Licenses.TryGetValue(feature, out var date))
            {
                if (date >= DateTime.MaxValue.Date)
                    return true;
                else if (date == DateTime.MinValue)
                    return false;
                else
                    return date > m_LoadedAt;
            }
            else
                return false;
        }

        /// <summary>
        /// Reads the table even when the service is invalid. Days truncates toward zero: loaded at
        /// noon with an expiry three days later at midnight gives 2, and past dates give 0 or
        /// negative values.
        /// </summary>
        public int LicenseFeatureDaysAvailable(Licenses feature)
        {
            if (m_License.Licenses.TryGetValue(feature, out var date))
            {
                if (date >= DateTime.MaxValue.Date)
                    return int.MaxValue;
                else if (date == DateTime.MinValue)
                    return 0;
                else
                    return date.Subtract(m_LoadedAt).Days;
            }
            else
                return 0;
        }
        
        private ILicense m_License;
        /// <summary>
        /// Captured when the service is constructed and reused by every check, so a long-lived
        /// service never re-reads the clock.
        /// </summary>
        private DateTime m_LoadedAt = DateTime.UtcNow;
    }
}

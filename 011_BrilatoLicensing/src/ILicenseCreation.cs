/*
 * Editable license used while building one. Features are added or removed with expiry dates, the
 * indexer reads a feature's date, and Store writes the result to its file.
 */
using System;
using System.Collections.Generic;

namespace Brilato.Licensing
{
	public interface ILicenseCreation
	{
		DateTime this[Licenses lic] { get; }
		void AddLicense(Licenses lic, DateTime validTill);
		IEnumerable<Licenses> Licenses { get; }
		void ClearLicenses();
		void RemoveLicense(Licenses lic);
		String ProductionVersion { get; set; }
		String LicenseCustomer { get; set; }
		HashSet<String> LicenseIDs { get; }
		String LicenseProject { get; set; }
		String LicenseSystemSN { get; set; }
		void Store();
	}
}

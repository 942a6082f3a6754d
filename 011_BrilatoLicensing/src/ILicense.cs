/*
 * Read-only view of a loaded license: customer, project, system serial, license IDs, dates, a
 * per-feature expiry table, and whether its signature checked out.
 */
using System;
using System.Collections.Generic;

namespace Brilato.Licensing
{
	public interface ILicense
    {
		DateTime ModificationDate { get; }
		DateTime ProductionDate { get; }
		string ProductionVersion { get; }
		bool IsValid { get; }
		string LicenseCustomer { get; }
		HashSet<string> LicenseIDs { get; }
		string LicenseProject { get; }
		Dictionary<Licenses, DateTime> Licenses { get; }
		string LicenseSystemSN { get; }
	}
}

/*
 * Parses command-line options and, depending on which mode flag is set, generates a key-file pair,
 * rebuilds a license file from an old license directory, creates or edits a license file, or
 * prints license contents. All modes read their options from the shared Arguments singleton, which
 * has to be configured and evaluated before any lookup. Only the first set mode runs, checked in
 * the order CreateKeys, MigrateLicense, CreateLicense, ListLicenses. Branches that end with return
 * skip the help text; every other path reaches PrintHelp and exits with code 1.
 */
using AuxiliaryFunctions.CommandLineParser;
using Newtonsoft.Json;
using Brilato.Licensing;
using System;
using System.IO;
using TubeBase;
namespace LicenseTool
{
	class Program
	{
		static void Main(string[] args)
		{
			// Options registered with 1 are read later through Values[0]. The pattern option's
			// four capture groups (name, day, month, year) are read back as Values[0] to
			// Values[3].
			Arguments.Instance
				.AddArgument("CreateKeys")
				.AddArgument("MigrateLicense")
				.AddArgument("CreateLicense")
				.AddArgument("ListLicenses")
				.AddArgument("OldLicenseDir", 1)
				.AddArgument("LicenseIDs", 1)
				.AddArgument("KeyFile", 1)
				.AddArgument("LicenseFile", 1)
				.AddArgument("ProductionVersion", 1)
				.AddArgument("Customer", 1)
				.AddArgument("Project", 1)
				.AddArgument("SerialNumber", 1)
				.AddArgument("RemoveLicenses", 1)
				.AddArgument("AddLicenses", 1)
				.AddArgument(@"AddLimitedLicense\s+(\S+)\s+(\d\d)\.(\d\d)\.(\d\d\d\d)")
				.EvaluateArguments(args);

			if (Arguments.Instance["CreateKeys"].IsSet)
			{
				if (Arguments.Instance["KeyFile"].IsSet)
				{
					var fmn = Arguments.Instance["KeyFile"].Values[0];
					// Strips a given .public or .private suffix, so KeyFile "keys/site.private"
					// gives the base "keys/site" and writes "keys/site.private" and
					// "keys/site.public", not "keys/site.private.private".
					if (fmn.EndsWith(".public", StringComparison.OrdinalIgnoreCase) || fmn.EndsWith(".private", StringComparison.OrdinalIgnoreCase))
					{
						fmn = Path.Combine(Path.GetDirectoryName(fmn), Path.GetFileNameWithoutExtension(fmn));
					}
					var privatecipherfile = fmn + ".private";
					var publiccipherfile = fmn + ".public";
					LicenseFactory.CreateKeys(privatecipherfile, publiccipherfile);
					Console.WriteLine("Created " + privatecipherfile + " and " + publiccipherfile);
					return;
				}
			}
			else if (Arguments.Instance["MigrateLicense"].IsSet)
			{
				if (Arguments.Instance["OldLicenseDir"].IsSet &&
					Arguments.Instance["KeyFile"].IsSet &&
					Arguments.Instance["LicenseIDs"].IsSet &&
					Arguments.Instance["LicenseFile"].IsSet)
				{
					var privatecipherfile = Arguments.Instance["KeyFile"].Values[0];
					var licensefile = Arguments.Instance["LicenseFile"].Values[0];
					// A non-empty existing license file is deleted before migration; an empty one
					// is left in place.
					if (File.Exists(licensefile) && new FileInfo(licensefile).Length > 0)
					{
						File.Delete(licensefile);
					}
					if (!File.Exists(privatecipherfile))
					{
						Console.WriteLine("Can't migrate since KeyFile '" + privatecipherfile + "' doesn't exist.");
						Environment.Exit(1);
						return;
					}
					// LicenseIDs is one comma-separated value, so "A,B" gives two ids. IsValid on
					// the service after InstallLicense decides whether a new license is built from
					// it.
					var ids = Arguments.Instance["LicenseIDs"].Values[0].Split(',');
					// read old license
					var service = new BaseLicenseService();
					service.InstallLicense(ids, Arguments.Instance["OldLicenseDir"].Values[0]);
					if (service.IsValid)
					{
						// create license
						var license = LicenseFactory.CreateLicense(licensefile, privatecipherfile, service);
						license.Store();
						Console.WriteLine("Migrated to LicenseFile '" + licensefile + "'.");
					}
					else
					{
						Console.WriteLine("Couldn't read old license.");
						Environment.Exit(1);
						return;
					}
				}
			}
			else if (Arguments.Instance["CreateLicense"].IsSet)
			{
				if (Arguments.Instance["KeyFile"].IsSet && Arguments.Instance["LicenseFile"].IsSet)
				{
					var privatecipherfile = Arguments.Instance["KeyFile"].Values[0];
					var licensefile = Arguments.Instance["LicenseFile"].Values[0];
					if (!File.Exists(privatecipherfile))
					{
						Console.WriteLine("Can't migrate since KeyFile '" + privatecipherfile + "' doesn't exist.");
						return;
					}
					// Captured before CreateLicense, because it only chooses between "Created" and
					// "Updated" in the final message.
					var isnew = !File.Exists(licensefile);
					var license = LicenseFactory.CreateLicense(licensefile, privatecipherfile);
					if (Arguments.Instance["Customer"].IsSet)
					{
						license.LicenseCustomer = Arguments.Instance["Customer"].Values[0];
					}
					if (Arguments.Instance["Project"].IsSet)
					{
						license.LicenseProject = Arguments.Instance["Project"].Values[0];
					}
					if (Arguments.Instance["LicenseIDs"].IsSet)
					{
						foreach (var id in Arguments.Instance["LicenseIDs"].Values[0].Split(','))
						{
							license.LicenseIDs.Add(id);
						}
					}
					if (Arguments.Instance["SerialNumber"].IsSet)
					{
						license.LicenseSystemSN = Arguments.Instance["SerialNumber"].Values[0];
					}
					if (Arguments.Instance["ProductionVersion"].IsSet)
					{
						license.ProductionVersion = Arguments.Instance["ProductionVersion"].Values[0];
					}
					// Removals are applied before additions. Enum.Parse ignores case here, and an
					// unknown name throws.
					if (Arguments.Instance["RemoveLicenses"].IsSet)
					{
						var rem = Arguments.Instance["RemoveLicenses"].Values[0].Split(',');
						foreach (var l in rem)
						{
							var lic = (Licenses)Enum.Parse(typeof(Licenses), l, true);
							license.RemoveLicense(lic);
						}
					}
					if (Arguments.Instance["AddLicenses"].IsSet)
					{
						var add = Arguments.Instance["AddLicenses"].Values[0].Split(',');
						foreach (var a in add)
						{
							var lic = (Licenses)Enum.Parse(typeof(Licenses), a, true);
							// DateTime.MaxValue serves as the expiry for licenses added without a
							// limit.
							license.AddLicense(lic, DateTime.MaxValue);
						}
					}
					// For "AddLimitedLicense N 31.12.2030", Values is N, "31", "12", "2030",
					// giving an expiry of 31 December 2030. Unlike the list options, this
					// Enum.Parse is case-sensitive. An impossible date such as 31.02 throws in the
					// DateTime constructor.
					if (Arguments.Instance[@"AddLimitedLicense\s+(\S+)\s+(\d\d)\.(\d\d)\.(\d\d\d\d)"].IsSet)
					{
						var lic = (Licenses)Enum.Parse(typeof(Licenses), Arguments.Instance[@"AddLimitedLicense\s+(\S+)\s+(\d\d)\.(\d\d)\.(\d\d\d\d)"].Values[0]);
						var day = int.Parse(Arguments.Instance[@"AddLimitedLicense\s+(\S+)\s+(\d\d)\.(\d\d)\.(\d\d\d\d)"].Values[1]);
						var month = int.Parse(Arguments.Instance[@"AddLimitedLicense\s+(\S+)\s+(\d\d)\.(\d\d)\.(\d\d\d\d)"].Values[2]);
						var year = int.Parse(Arguments.Instance[@"AddLimitedLicense\s+(\S+)\s+(\d\d)\.(\d\d)\.(\d\d\d\d)"].Values[3]);
						var date = new DateTime(year, month, day);
						license.AddLicense(lic, date);
					}
					license.Store();
					Console.WriteLine((isnew ? "Created" : "Updated") + " " + licensefile);
					return;
				}
			}
			else if (Arguments.Instance["ListLicenses"].IsSet)
			{
				// KeyFile is optional when listing. When it is absent, null is passed to
				// ReadLicense.
				string privatecipherfile = null;
				if (Arguments.Instance["KeyFile"].IsSet)
				{
					privatecipherfile = Arguments.Instance["KeyFile"].Values[0];
				}
				if (Arguments.Instance["LicenseFile"].IsSet)
				{
					var license = LicenseFactory.ReadLicense(Arguments.Instance["LicenseFile"].Values[0], privatecipherfile);
					if (!license.IsValid)
					{
						Console.WriteLine("Invalid License:");
					}
					else
					{
						Console.WriteLine("Valid License:");
					}
					// The license is printed as indented JSON whether or not it is valid.
					Console.WriteLine(JsonConvert.SerializeObject(license, Newtonsoft.Json.Formatting.Indented));
				}
				else
				{
					Console.WriteLine("Existing Licenses:");
					// Without a LicenseFile, the name of every Licenses enum member is printed.
					foreach (Licenses l in Enum.GetValues(typeof(Licenses)))
					{
						Console.WriteLine(l);
					}
				}
				return;
			}
			// Reached when no mode is set, when a mode's required options are missing, or when a
			// branch finishes without returning.
			Arguments.Instance.PrintHelp();
			Environment.Exit(1);
		}
	}
}

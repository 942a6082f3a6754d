/*
 * Answers the telnet license command with one piece of information from the license service, which
 * is looked up in the service registry on every call. The argument is trimmed and lower-cased
 * before matching, so " Customer " selects the customer case, and any unmatched argument returns
 * the usage text. For features it checks every value of the Licenses enum and sorts the enabled
 * ones into permanent names and semi-temporary names with an end date.
 */
using System;
using System.Collections.Generic;
using JalbeNix.ServiceRegistry;

namespace JalbeNix.TelnetCommandServer.Commands
{
    public class LicenseCommand : Command
    {
        private const string COMMAND = "license";

        public LicenseCommand() : base(COMMAND, null, false)
        {
        }

        public override string Execute(ICommandClient client, string command, string args)
        {
            ILicenseService licenses = JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.License] as ILicenseService;

            switch (args.Trim().ToLower())
            {
                case "customer":
                    return $"Customer: {licenses.LicenseCustomer}";

                case "project":
                    return $"Project: {licenses.LicenseProject}";

                case "serialnumber":
                    return $"Serialnumber: {licenses.LicenseSystemSN}";

                case "id":
                    return $"LicenseID: {licenses.LicenseID}";

                case "features":

                    var permanent = new List<string>();
                    var test = new List<string>();

                    // The loop covers every declared Licenses value, so a newly added enum member
                    // is reported without changes here.
                    foreach (Licenses type in Enum.GetValues(typeof(Licenses)))
                    {
                        var now = DateTime.Now;

                        if (licenses.IsLicenseFeatureEnabled(type))
                        {
                            // Enabled features whose license type is neither Permanent nor
                            // SemiTemporary match no case and appear in neither list.
                            switch (licenses.GetLicenseType(type))
                            {
                                case LicenseType.Permanent:
                                    permanent.Add(type.ToString());
                                    break;
                                case LicenseType.SemiTemporary:
                                    // The end date is today plus the remaining days, printed in
                                    // the current culture's short date format; with 10 days left
                                    // it shows the date ten days from now.
                                    test.Add($"{type}: " + now.AddDays(licenses.LicenseFeatureDaysAvailable(type)).ToString("d"));
                                    break;
                            }
                        }
                    }

                    // The permanent line is always returned, even when empty, while the
                    // TestLicenses line is appended only when at least one semi-temporary feature
                    // was found.
                    var response = $"PermanentLicenses: {String.Join(", ", permanent)}";
                    if (test.Count > 0)
                    {
                        response += $"{Environment.NewLine}TestLicenses: {String.Join(", ", test)}";
                    }

                    return response;

                default:
                    return GetHelp();
            }
        }

        public override string GetHelp()
        {
            return "Usage: license (customer | project | serialnumber | id | features) # outputs the license information";
        }
    }
}

/*
 * Records build metadata on the assembly: a timestamp parsed from a compact string, plus the URL,
 * job and build number kept exactly as given.
 */
using System;
using System.Globalization;

namespace TubeContracts.Infrastructure
{
    /// <summary>
    /// A custom attribute used for adding build information
    /// to the assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class BuildInfoAttribute : Attribute
    {
        public BuildInfoAttribute(string date, string url, string job,
                string build)
        {
            // A null, empty or whitespace date gives DateTime.MinValue rather than a parse error.
            if (string.IsNullOrWhiteSpace(date))
            {
                this.DateTime = System.DateTime.MinValue;
            }
            else
            {
                // Any other date must be exactly fourteen digits, year through second, or
                // ParseExact throws FormatException.
                this.DateTime = System.DateTime.ParseExact(
                    date, @"yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            }

            this.BuildUrl = url;
            this.BuildJob = job;
            this.BuildNumber = build;
        }

        /// <summary>
        /// The parsed value has Unspecified kind, so no time zone is applied.
        /// </summary>
        public DateTime DateTime { get; }


        public string BuildUrl { get; }


        public string BuildNumber { get; }


        public string BuildJob { get; }
    }
}

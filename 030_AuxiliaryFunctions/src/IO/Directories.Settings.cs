using System.IO;

namespace AuxiliaryFunctions.IO
{
    public static partial class Directories
    {
        /// <summary>The machine's settings files.</summary>
        public static readonly string PathConfig = Path.Combine(PathProg, "Config");

        /// <summary>One folder per job, holding the job's settings.</summary>
        public static readonly string PathJobs = Path.Combine(PathProg, "Jobs");

        /// <summary>Zipped settings history and update backups.</summary>
        public static readonly string PathBackup = Path.Combine(PathProg, "Backup");

        /// <summary>Recorded snapshot images.</summary>
        public static readonly string PathSnapshot = Path.Combine(PathProg, "Snapshots");

        /// <summary>Roll reports.</summary>
        public static readonly string PathReports = Path.Combine(PathProg, "Reports");
    }
}

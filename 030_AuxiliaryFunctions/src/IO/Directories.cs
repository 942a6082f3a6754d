using System;
using System.IO;

namespace AuxiliaryFunctions.IO
{
    /// <summary>
    /// The program's folders, rooted in the program's folder.
    /// </summary>
    public static class Directories
    {
        public static readonly string PathProg = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The settings backups: SettingsControl.SaveConfig writes them here, the restore takes
        /// them from here.
        /// </summary>
        public static readonly string PathConfigArchive = Path.Combine(PathProg, "ConfigArchive");

        /// <summary>Recorded films (raw films and image series).</summary>
        public static readonly string PathRecordings = Path.Combine(PathProg, "Recordings");

        /// <summary>Inspection result files (CSV).</summary>
        public static readonly string PathResults = Path.Combine(PathProg, "Results");
    }
}

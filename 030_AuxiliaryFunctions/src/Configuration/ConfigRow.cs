using System;

namespace AuxiliaryFunctions.Configuration
{
    /// <summary>
    /// One settings backup, a row of the backup/restore window.
    /// </summary>
    public class ConfigRow
    {
        /// <summary>
        /// The full path of the backup folder.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The name given when saving ("factory" marks the factory settings).
        /// </summary>
        public string Type { get; set; }

        public string Version { get; set; }

        public DateTime Date { get; set; }
    }
}

namespace AuxiliaryFunctions
{
    /// <summary>
    /// Enums shared by the windows (read with "using static AuxiliaryFunctions.Enums").
    /// </summary>
    public static class Enums
    {
        /// <summary>
        /// What "open containing folder" shows of a roll: its ticket file in the queue folder, or
        /// its roll folder with the recorded data.
        /// </summary>
        public enum DirectoryToOpen
        {
            Ticket,
            Database,
        }
    }
}

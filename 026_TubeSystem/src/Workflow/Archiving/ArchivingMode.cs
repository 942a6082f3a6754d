using System.ComponentModel;
using TubeContracts.Converter;

namespace TubeSystem.Workflow.Archiving
{
    /// <summary>
    /// Global enum that decides what to do with rolls after a production finishes.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ArchivingMode
    {
        /// <summary>
        /// Each member's Description text is what the type converter shows, and it need not match
        /// the member name, so Move displays as "Archive".
        /// </summary>
        [Description("None")]
        None,

        [Description("Archive")]
        Move,

        [Description("Delete")]
        Delete,

        /// <summary>
        /// Enqueue displays as "Move"; for this mode the date check in CanArchive is skipped.
        /// </summary>
        [Description("Move")]
        Enqueue,

        [Description("Export")]
        Export
    }
}

using System.IO;

namespace AuxiliaryFunctions.IO
{
    /// <summary>
    /// The order and roll folders: the orders root, and inside it the ticket system with one
    /// folder per roll-ticket queue and one for the roll locks. A ticket in a queue reaches its
    /// roll folder two levels up (..\..\order\roll).
    /// </summary>
    public static partial class Directories
    {
        public static readonly string PathTemp = Path.Combine(Path.GetTempPath(), "TubeScan");

        public static readonly string PathDebug = Path.Combine(PathProg, "Debug");

        /// <summary>The PNGs of the defect areas (defect view enhancement: debug defect-area images).</summary>
        public static readonly string PathDebugDefectAreas = Path.Combine(PathDebug, "DefectAreas");

        public static readonly string PathOrders = Path.Combine(PathProg, "Orders");

        /// <summary>The rolls recorded outside production.</summary>
        public static readonly string PathDefaultOrder = Path.Combine(PathProg, "DefaultOrder");

        /// <summary>Where the orders folder of a QLink press links to: the orders share of the QLink NAS.</summary>
        public const string DefaultSymlinkTargetOrders = @"\\QLinkNAS\Orders";

        public const string PathTicketSystem = "TicketSystem";

        public static readonly string PathTicketQueueProduction = Path.Combine(PathTicketSystem, "Production");
        public static readonly string PathTicketQueuePending = Path.Combine(PathTicketSystem, "Pending");
        public static readonly string PathTicketQueueSkipped = Path.Combine(PathTicketSystem, "Skipped");
        public static readonly string PathTicketQueueSealed = Path.Combine(PathTicketSystem, "Sealed");
        public static readonly string PathTicketQueueDeleted = Path.Combine(PathTicketSystem, "Deleted");
        public static readonly string PathTicketQueueFinished = Path.Combine(PathTicketSystem, "Finished");
        public static readonly string PathTicketLocks = Path.Combine(PathTicketSystem, "Locks");
    }
}

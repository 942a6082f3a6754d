/*
 * Defines the roll-ticket contract and two enums, the allowed usage and the roll life-cycle state.
 * IRollTicket extends IRollTicketInfo with per-state timestamps, defect and inspection counters,
 * repeat-based unit conversions, cloning, state changes and change notification. RollState gives
 * each state a localized description, which its type converter uses for display. RollState also
 * holds alias names that share values with the main names. Callers therefore compare by value, not
 * by name.
 */
using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;
using NLog;
using JalbeNix.ServiceRegistry;
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using TubeContracts.Enums;
using TubeSystem;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow.DirectoryQueues;

namespace TubeSystem.Objects.Orders
{
    public interface IRollTicket : TubeContracts.Inspection.IRollTicketInfo
    {
        bool CountNotInsepctedAsBad { get; }
        DateTime CreationDate { get; }
        int DefectCounter { get; }
        double DefectRate { get; }
        int InspectionOffCounter { get; }
        int LastAutoCreatedUserWasteIndex { get; }
        TubeContracts.QLink.LaneProcessingState[] LaneStates { get; }
        DateTime CreationTime { get; }
        DateTime PendingTime { get; }
        DateTime DeletedTime { get; }
        DateTime SkippedTime { get; }
        DateTime SealedTime { get; }
        DateTime FinishedTime { get; }
        DateTime ArchivedTime { get; }
        TubeContracts.Inspection.IRepeatConfig RepeatConfig { get; }
        int RepeatCounter { get; }
        RollState State { get; }
        string TemplateName { get; }
        double TotalLength_m { get; }

        /// <summary>
        /// The conversion methods take and return doubles, so a fractional repeat count stays
        /// fractional and is not rounded to whole repeats.
        /// </summary>
        double ToLength_m(double repeatCount);
        double ToLength_mm(double repeatCount);
        double ToRepeats(double length_mm);
        double ToLabels(double repeatCount);
        double ToImages(double repeatCount);

        string Version { get; }

        RollTicket Clone();
        /// <summary>
        /// A newState passed by an alias name, such as ACTIVE, is the same value as its main state,
        /// here InProduction.
        /// </summary>
        void ChangeState(RollState newState);
        bool IsSameRollAs(IRollTicket other);

        /// <summary>
        /// The ToString member is redeclared with new, so calls made through IRollTicket bind to
        /// this interface member rather than to object's.
        /// </summary>
        new string ToString();

        RollTicketUsage AllowedUsage { get; }
        string RollHash { get; }
        void FireChangeNotification();
    }

    /// <summary>
    /// Aliases share values: None and Denied are 0, Viewable and Readable are 1, and Editable is 2.
    /// A switch or comparison on either name of a pair therefore matches both, and Editable is the
    /// highest value.
    /// </summary>
    public enum RollTicketUsage
    {
        None,
        Denied = None,
        Viewable,
        Readable = Viewable,
        Editable,
    }
    /// <summary>
    /// The converter turns values into text through their LocalizedDescription attributes, each
    /// naming a resource key in TubeResources.UserMessages.
    /// </summary>
    [TypeConverter(typeof(TubeContracts.Converter.EnumDescriptionTypeConverter))]
    public enum RollState
    {
        [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_NONE", typeof(TubeResources.UserMessages))]
        None = 0,
        [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_PRODUCTION", typeof(TubeResources.UserMessages))]
        InProduction = 1, //States for rolls in production
        [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_PRODUCTION", typeof(TubeResources.UserMessages))]
        Production = InProduction,
        /// <summary>
        /// Implicit numbering continues from Production, which is 1. So Pending is 2, Sealed 3,
        /// Skipped 4, Deleted 5, Finished 6, Archived 7 and BackedUp 8.
        /// </summary>
        [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_PENDING", typeof(TubeResources.UserMessages))]
        Pending,
            [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_SEALED", typeof(TubeResources.UserMessages))]
        Sealed,
            [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_SKIPPED", typeof(TubeResources.UserMessages))]
        Skipped,
            [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_DELETED", typeof(TubeResources.UserMessages))]
        Deleted,
            [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_FINISHED", typeof(TubeResources.UserMessages))]
        Finished,//States for rolls in inspection
            [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_ARCHIVED", typeof(TubeResources.UserMessages))]
        Archived,//States for rolls in archive
        BackedUp,//state of backedup rolls only available in mobile view

        // Other names callers use for the same states, as in ConnectRollState; they
        // carry the descriptions of their states, because ToString may return any name of a value.
        [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_NONE", typeof(TubeResources.UserMessages))]
        NONE = None,
        [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_PRODUCTION", typeof(TubeResources.UserMessages))]
        ACTIVE = InProduction,
        [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_PENDING", typeof(TubeResources.UserMessages))]
        IN_USE = Pending,
        [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_SKIPPED", typeof(TubeResources.UserMessages))]
        SUSPENDED = Skipped,
        [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_DELETED", typeof(TubeResources.UserMessages))]
        DELETED = Deleted,
        [TubeContracts.Localization.LocalizedDescription("ROLL_STATE_FINISHED", typeof(TubeResources.UserMessages))]
        COMPLETE = Finished,
        /// <summary>
        /// BACKUP shares value 8 with BackedUp.
        /// </summary>
        BACKUP = BackedUp,
    }
}

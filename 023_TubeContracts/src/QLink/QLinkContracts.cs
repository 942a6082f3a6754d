using TubeContracts.Inspection;

namespace TubeContracts.QLink
{
    /// <summary>
    /// How the operator gives the roll information (order, article, roll ID); NONE names None.
    /// </summary>
    public enum QLinkExpressionInputMode
    {
        None = 0,
        NONE = None,
        Manual,
        Barcode,
        Online,
        OCR,
        TextInput,
        Anything,
        PredefinedNqRollIDInput,
    }

    /// <summary>
    /// Roll information given by the operator or read from a barcode.
    /// </summary>
    public interface IRollInfoInput
    {
        bool AllowChanges { get; }
        string OrderID { get; }
        string ArticleID { get; }
        string RollID { get; }
        string Barcode { get; }
    }

    /// <summary>
    /// What a roll ticket's licence lets a user do with the roll: Denied (None), Readable (Viewable) or Editable.
    /// </summary>
    public enum RollTicketUsage
    {
        None = 0,
        Denied = None,
        Viewable = 1,
        Readable = Viewable,
        Editable = 2,
    }

    /// <summary>
    /// A roll ticket: the settings and the state of one roll.
    /// </summary>
    public interface IRollTicket : TubeSystem.Objects.Orders.IRollTicket
    {
        new TubeContracts.Inspection.IRepeatConfig RepeatConfig { get; set; }
        new int RepeatCounter { get; set; }
        new int DefectCounter { get; set; }
        new int InspectionOffCounter { get; set; }
        new string RollID { get; set; }
        event System.Action<int, LaneProcessingState, LaneProcessingState> LanesStateChanged;
        void ChangeLaneState(int lane, LaneProcessingState state);

        /// <summary>
        /// The web lost to camera errors, in meters and in repeats.
        /// </summary>
        double LostMeters { get; }
        double LostRepeats { get; }

        void UpdateCounter(int repeats, int defects, int notInspected);
    }

    /// <summary>
    /// The sources that hand out roll tickets (press, archive, editor, rewinder).
    /// </summary>
    public interface IRollTicketSources
    {
    }
}

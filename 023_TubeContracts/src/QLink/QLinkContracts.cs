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
        double LostMeters { get; set; }
        double LostRepeats { get; }

        void UpdateCounter(int repeats, int defects, int notInspected);

        bool IsEmpty { get; }
        bool IsInProduction { get; }

        /// <summary>
        /// The queue folder the ticket was read from, and its file name there without extension.
        /// </summary>
        string DeserializedFrom { get; }
        string FileNameWithoutExt { get; }

        /// <summary>
        /// The bytes the roll folder takes, as UpdateRollSize last measured them.
        /// </summary>
        long RollSize { get; }
        void UpdateRollSize();

        bool TryUpdateHash(TubeSystem.Objects.Orders.RollTicketUsage explicitUsage = TubeSystem.Objects.Orders.RollTicketUsage.Denied);
    }

    /// <summary>
    /// The sources that hand out roll tickets (press, archive, editor, rewinder).
    /// </summary>
    public interface IRollTicketSources
    {
    }
}

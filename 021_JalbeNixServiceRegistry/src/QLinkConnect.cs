/*
 * Declares the JSON shapes that QLink-Connect requests, responses and notifications take, as plain
 * classes with default constructors and settable properties. An order nests its positions, each
 * carrying one article and its rolls, while a notification and most requests flatten this to one
 * order ID, position number and article or roll. SystemStates reports the state of four parts of
 * the system, and ChangeRequired tests a requested SystemStates against the current one, part by
 * part, through Differs. SystemState travels as text through StringEnumConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalbeNix.ServiceRegistry
{
    // The messages of the QLink-Connect interface (orders, positions, rolls, system states), as
    // the QLink-Connect service and the hot-folder extension exchange them.

    /// <summary>
    /// State of one part of the system in a state request: Unchanged (Unavailable) leaves it as it
    /// is, Off/Disabled/Normal switches it off, On/Enabled on, RequestNew/Requested asks for a new
    /// reference.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SystemState
    {
        /// <summary>
        /// Zero is the enum default, so a part that a request's JSON leaves out comes through as
        /// Unchanged and ChangeRequired ignores it.
        /// </summary>
        Unchanged = 0,
        Off = 1,
        On = 2,
        RequestNew = 3,
        /// <summary>
        /// The alias names are the same numeric values: code that compares states cannot tell
        /// Disabled or Normal from Off, nor Unavailable from Unchanged.
        /// </summary>
        Unavailable = Unchanged,
        Disabled = Off,
        Normal = Off,
        Enabled = On,
        Requested = RequestNew,
    }

    /// <summary>
    /// Used both for the current state and for a request; the same four properties carry either
    /// meaning.
    /// </summary>
    public class SystemStates
    {
        public SystemState Camera { get; set; }
        public SystemState Reference { get; set; }
        public SystemState Inspection { get; set; }
        public SystemState Production { get; set; }

        /// <summary>
        /// True when request asks for a state other than this one in any part.
        /// </summary>
        public bool ChangeRequired(SystemStates request)
        {
            // With current Camera On and a request whose Camera is On and whose other parts are
            // Unchanged, every Differs call is false and no change is needed; a request of all
            // Unchanged likewise gives false.
            return Differs(Camera, request.Camera) || Differs(Reference, request.Reference)
                || Differs(Inspection, request.Inspection) || Differs(Production, request.Production);
        }

        private static bool Differs(SystemState current, SystemState requested)
        {
            // Unchanged never differs; RequestNew always differs, even when current is RequestNew,
            // so every request for a new reference counts as a change; Off or On differ only from
            // another current value.
            return requested != SystemState.Unchanged && (requested == SystemState.RequestNew || requested != current);
        }
    }

    /// <summary>
    /// Shared by order positions, add-position requests and notifications; array properties missing
    /// from the JSON stay null.
    /// </summary>
    public class ConnectArticleBase
    {
        public string ArticleID { get; set; }
        public string ArticleDescription { get; set; }
        public string TemplateName { get; set; }
        public double RepeatHeight { get; set; }
        public double RepeatWidth { get; set; }
        public int ImagesPerLane { get; set; }
        public double LaneOffset { get; set; }
        public double WebWidth { get; set; }
        public double[] Lanes { get; set; }
        public string[] PdfReferences { get; set; }
        public string PdfDiecut { get; set; }
    }

    public class ConnectRollBase
    {
        public string RollID { get; set; }
        public string RollDescription { get; set; }
        public ConnectRollState State { get; set; }
        public long TotalLabelCount { get; set; }
        public long GoodLabelCount { get; set; }
        public long BadLabelCount { get; set; }
        public long NotInspectedLabelCount { get; set; }
        public long TotalRepeatCount { get; set; }
        public long GoodRepeatCount { get; set; }
        public long BadRepeatCount { get; set; }
        public long NotInspectedRepeatCount { get; set; }
    }

    /// <summary>
    /// Pos is the position number that requests and notifications use with OrderID to pick this
    /// position.
    /// </summary>
    public class ConnectPosition
    {
        public int Pos { get; set; }
        public ConnectArticleBase Article { get; set; }
        public ConnectRollBase[] Rolls { get; set; }
    }

    public class ConnectOrder
    {
        public string OrderID { get; set; }
        public string OrderDescription { get; set; }
        public ConnectPosition[] Positions { get; set; }
    }

    /// <summary>
    /// An inspection event sent to the subscribers of the notifications.
    /// </summary>
    public class ConnectNotificationBase
    {
        /// <summary>
        /// Carries the whole article and one roll, so a subscriber needs no further request to read
        /// the counters of the roll the event is about.
        /// </summary>
        public ConnectNotificationType NotificationType { get; set; }
        public string OrderID { get; set; }
        public string OrderDescription { get; set; }
        public int Pos { get; set; }
        public ConnectArticleBase Article { get; set; }
        public ConnectRollBase Roll { get; set; }
    }

    public class AddOrderRequest
    {
        public string OrderID { get; set; }
        public string OrderDescription { get; set; }
    }

    public class AddOrderResponse
    {
        public string OrderID { get; set; }
    }

    public class AddOrderPositionRequest
    {
        public string OrderID { get; set; }
        public ConnectArticleBase Article { get; set; }
    }

    public class AddOrderPositionResponse
    {
        public string OrderID { get; set; }
        public int Pos { get; set; }
        public string ArticleID { get; set; }
    }

    public class GetOrderRequest
    {
        public string OrderID { get; set; }
    }

    /// <summary>
    /// Has no properties, so it travels as an empty JSON object; the request itself selects the
    /// current order.
    /// </summary>
    public class GetCurrentOrderRequest
    {
    }

    public class GetOrderResponse
    {
        public ConnectOrder Order { get; set; }
    }

    /// <summary>
    /// Names the current (or, with Pos below zero, the next) roll of an order position.
    /// </summary>
    public class NameRollRequest
    {
        public string OrderID { get; set; }
        public string ArticleID { get; set; }
        public int Pos { get; set; }
        public string RollID { get; set; }
        public string RollDescription { get; set; }
        public string InspectionMachineName { get; set; }
    }

    /// <summary>
    /// Mirrors the request without RollDescription.
    /// </summary>
    public class NameRollResponse
    {
        public string OrderID { get; set; }
        public string ArticleID { get; set; }
        public int Pos { get; set; }
        public string RollID { get; set; }
        public string InspectionMachineName { get; set; }
    }

    public class SpliceRequest
    {
        public string OrderID { get; set; }
        public string ArticleID { get; set; }
        public int Pos { get; set; }
    }

    public class SpliceResponse
    {
        public int RollCount { get; set; }
    }

    public class LoadRollRequest
    {
        public string RollID { get; set; }
        public string InspectionMachineName { get; set; }
    }

    public class LoadRollResponse
    {
        public string RollID { get; set; }
        public string InspectionMachineName { get; set; }
    }

    public class RepeatChangeRequest
    {
        public double RepeatHeight { get; set; }
        public int ImagesPerLane { get; set; }
    }

    public class RepeatChangeResponse
    {
        public double RepeatHeight { get; set; }
        public int ImagesPerLane { get; set; }
    }

    public class LaneChangeRequest
    {
        public double LaneOffset { get; set; }
        public double[] Lanes { get; set; }
    }

    public class LaneChangeResponse
    {
        public double LaneOffset { get; set; }
        public double[] Lanes { get; set; }
    }

    public class CounterResetRequest
    {
        public bool Reset { get; set; }
    }

    /// <summary>
    /// Success tells whether the reset happened, with the counter before and after it.
    /// </summary>
    public class CounterResetResponse
    {
        public long OldRepeatCount { get; set; }
        public long NewRepeatCount { get; set; }
        public bool Success { get; set; }
    }

    public class JobLoadRequest
    {
        public string JobName { get; set; }
    }

    public class JobLoadResponse
    {
        public string JobName { get; set; }
    }
}

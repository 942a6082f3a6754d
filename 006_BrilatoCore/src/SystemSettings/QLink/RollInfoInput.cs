/*
 * Describes one roll input, held either as a barcode or as order, article and roll ids. It can
 * also parse a combined "order.article-roll" string passed in as the roll id. Equality and hashing
 * follow the RollInfoInputMode of the IQLinkSettings fetched from the settings registry when the
 * instance is built: Barcode compares barcodes, Online compares the three ids, and Manual mode or
 * missing settings leave only reference equality. RollManagementConfiguration bundles roll
 * sources, job info and the loaded roll with QLink expression values, and falls back to defaults
 * when no QLink configuration is given.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using JalbeNix.ServiceRegistry;
using TubeContracts.QLink;

namespace Brilato.Core.SystemSettings.QLink
{
    public class RollInfoInput : IRollInfoInput, IEquatable<IRollInfoInput>
    {
        /// <summary>
        /// Yields an input that allows changes, with an empty barcode and empty ids.
        /// </summary>
        public static RollInfoInput CreateEmpty()
        {
            return new RollInfoInput(true, String.Empty);
        }

        /// <summary>
        /// The mode is read from the settings object at each call, so the same two inputs can
        /// compare differently after the mode changes.
        /// </summary>
        public bool Equals(IRollInfoInput other)
        {
            // In Manual mode no two distinct inputs are ever equal; an instance still equals
            // itself.
            if(ReferenceEquals(this, other))
            {
                return true;
            }
            if(other == null || m_QLinkSettings?.RollInfoInputMode == QLinkExpressionInputMode.Manual)
            {
                return false;
            }
            
            // In Barcode mode the ids are ignored, so inputs with the same barcode but different
            // ids are equal.
            if(m_QLinkSettings?.RollInfoInputMode == QLinkExpressionInputMode.Barcode)
            {
                return Barcode == other.Barcode;
            }

            // In Online mode the barcode is ignored and all three ids must match exactly, case
            // included.
            if(m_QLinkSettings?.RollInfoInputMode == QLinkExpressionInputMode.Online)
            { 
                return this.OrderID == other.OrderID && this.ArticleID == other.ArticleID && this.RollID == other.RollID;
            }

            // Any other mode, or settings that are null, reaches this line and yields false.
            return false;
        }

        public override bool Equals(object obj)
        {
            IRollInfoInput other = obj as IRollInfoInput;

            if(other != null)
            {
                return Equals(other);
            }
            else
            {
                // Objects that are not an IRollInfoInput fall back to object equality, which for
                // this class is reference equality.
                return base.Equals(obj);
            }
        }

        /// <summary>
        /// Consistent with Equals: in Online mode equal inputs share RollID, so hashing RollID
        /// alone keeps equal inputs in the same bucket.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 13;

            // Uses the null-conditional operator because the settings lookup can yield null when
            // the registry holds no IQLinkSettings.
            if(m_QLinkSettings?.RollInfoInputMode == QLinkExpressionInputMode.Barcode)
            {
                return (hash * 7) + Barcode.GetHashCode();
            }
            if (m_QLinkSettings?.RollInfoInputMode == QLinkExpressionInputMode.Online)
            {
                return (hash * 7) + RollID.GetHashCode();
            }

            // In Manual mode the hash is reference-based, matching Equals never reporting two
            // distinct inputs as equal.
            return base.GetHashCode();
        }

        /// <summary>
        /// Not serialized, so an instance built by the parameterless constructor during
        /// deserialization keeps the default true.
        /// </summary>
        [XmlIgnore]
        public bool AllowChanges { get; private set; } = true;
        /// <summary>
        /// Setters are private, so ids change only through the constructors or deserialization.
        /// </summary>
        [XmlSerializeNonPublic] public string OrderID { get; private set; } = String.Empty;
        [XmlSerializeNonPublic] public string ArticleID { get; private set; } = String.Empty;
        [XmlSerializeNonPublic] public string RollID { get; private set; } = String.Empty;
        [XmlSerializeNonPublic] public string Barcode { get; private set; } = String.Empty;

        /// <summary>
        /// Example: "A12.B7-3" yields OrderID "A12", ArticleID "B7" and RollNumber "3". The pattern
        /// has no anchors, so it also matches inside a longer string, and a string with no dot or
        /// dash does not match.
        /// </summary>
        private Regex ScanFormat { get; } = new Regex("(?<OrderID>[\\w]+)\\.(?<ArticleID>[\\w]+)-(?<RollNumber>[\\w]+)");
        /// <summary>
        /// The cast gives null when the registry entry is not an IQLinkSettings, which is why every
        /// use goes through the null-conditional operator.
        /// </summary>
        private IQLinkSettings m_QLinkSettings = ServiceExtensions.Settings[SettingsType.QLink] as IQLinkSettings;

        [Obsolete("only for deserialization")]
        public RollInfoInput()
        {
        }

        /// <summary>
        /// Defines the string pattern used when when an order, article and roll id is manually inputed.
        /// sample & default: "orderid.articleid-rollid"
        /// </summary>
        public string ManualFormat
        {
            // Produces the same order.article-roll shape that ScanFormat parses. For example
            // "A12", "B7", "3" become "A12.B7-3".
            get { return "{0}.{1}-{2}"; }
        }

        public string ManualContent
        {
            get
            {
                return String.Format(ManualFormat, OrderID, ArticleID, RollID);
            }
        }

        public RollInfoInput(bool allowChanges, string barcode)
        {
            AllowChanges = allowChanges;
            Barcode = barcode;

        }

        /// <summary>
        /// When rollID holds a full scan, the parsed parts overwrite the passed orderID and
        /// articleID. Example: ("X", "Y", "A12.B7-3") ends as A12, B7, 3. A plain "3" leaves X, Y,
        /// 3 as given.
        /// </summary>
        public RollInfoInput(bool allowChanges, string orderID, string articleID, string rollID = "")
        {
            AllowChanges = allowChanges;
            OrderID = orderID;
            ArticleID = articleID;
            RollID = rollID;

            Match scanMatch = ScanFormat.Match(rollID);

            if (scanMatch.Success)
            {
                OrderID = scanMatch.Groups["OrderID"].Value;
                ArticleID = scanMatch.Groups["ArticleID"].Value;
                RollID = scanMatch.Groups["RollNumber"].Value;
            }
        }
        /// <summary>
        /// Chains with allowChanges true, so any scan string in rollID is parsed before the barcode
        /// is set.
        /// </summary>
        public RollInfoInput(string orderID, string articleID, string rollID, string barcode) : this(true, orderID, articleID, rollID)
        {
            Barcode = barcode;
        }
    }

    public class RollManagementConfiguration : IRollManagementWindowConfiguration
    {
        public bool LoadInverted { get; set; } = true;
        public TubeSystem.Workflow.DirectoryQueues.RollTicketSources RollTicketSources { get; }
        public TubeSystem.Workflow.ProductionInfo JobInfo { get; }
        public TubeSystem.Objects.Orders.RollTicket LoadedRoll { get; }
        /// <summary>
        /// Without a QLink configuration this property returns an empty expression, NamedGroups
        /// returns one empty group name rather than an empty array, and the mode defaults to
        /// Manual.
        /// </summary>
        public string InputExpression => m_QLinkConfig == null ? String.Empty : m_QLinkConfig.InputExpression;
        public string[] NamedGroups => m_QLinkConfig == null ? new string[] { String.Empty } : m_QLinkConfig.NamedCaptureGroups;
        public QLinkExpressionInputMode RollInfoInputMode => m_QLinkConfig?.RollInfoInputMode ?? QLinkExpressionInputMode.Manual;

        private QLinkConfiguration m_QLinkConfig;

        public RollManagementConfiguration(TubeSystem.Workflow.DirectoryQueues.RollTicketSources rollTicketQueues, TubeSystem.Workflow.ProductionInfo jobInfo, TubeSystem.Objects.Orders.RollTicket loadedRoll, bool loadInverted = true, QLinkConfiguration qlinkConfig = null)
        {
            RollTicketSources = rollTicketQueues;
            JobInfo = jobInfo;
            LoadedRoll = loadedRoll;
            LoadInverted = loadInverted;
            m_QLinkConfig = qlinkConfig;
        }
       
    }
    
}

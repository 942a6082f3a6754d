/*
 * Holds the metadata of one inspected roll: order and article identity, counters, per-lane
 * processing states, state timestamps and the directory where the roll's data lives. Property
 * setters raise the static RollTicketChanged event, except while IsDeserializing is set, which
 * constructors, CreateEmpty and SetValues turn on for bulk assignment. A SHA-256 hash over the
 * license usage, some ticket fields and file fingerprints signs the ticket, and IsValid recomputes
 * it to compare. Persistence goes through BinaryFormatter in Store/Load, and the IBinaryAccess
 * methods wrap that payload with a length prefix.
 */
using NLog;
using JalbeNix.ServiceRegistry;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Cryptography;
using System.Xml.Serialization;
using TubeContracts;
using TubeContracts.Inspection;
using TubeContracts.Inspection.RollCounter;
using TubeContracts.IO;
using TubeContracts.QLink;
using TubeResources;
using TubeStorage.Binary;
using TubeSystem.Workflow.NetCounters;
using static AuxiliaryFunctions.IO.Directories;
using static AuxiliaryFunctions.IO.Files;
using static TubeSystem.Objects.Orders.RollTicketExtensions;

namespace TubeSystem.Objects.Orders
{
    /// <summary>
    /// Serializable lets Store hand the whole instance to BinaryFormatter; the instance event below
    /// is marked NonSerialized so its subscribers are left out of the payload.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{RollID} | {State}")]
    public class RollTicket
        : IBinaryAccess
        , IBinaryBase
        , IRollTicket
        , TubeContracts.QLink.IRollTicket
        , IRollTicketInfo
        , JalbeNix.Serialization.Xml.ICustomDeserializable
    {
        #region STATIC

        public const int SerializationVersion = 1;

        public const string PublicName = @"RollTicket";

        public const string CurrentVersion = @"0.9";

        public const string FileExtension = @".item";

        public const string ErrorExtension = @".error";

        public const string ROLL_CREATION_LOCK_NAME = "TubeScanRollCreator";

        /// <summary>
        /// Starts with an empty handler so it can be invoked without a null check; handlers receive
        /// the ticket and the name of the member that changed.
        /// </summary>
        public static event Action<RollTicket, string> RollTicketChanged = (a, p) => { };

        /// <summary>
        /// Built once at type initialization; IsEmpty checks other tickets against it by
        /// RollUniqueID.
        /// </summary>
        public static readonly RollTicket Empty = CreateEmpty();

        private static Logger logger = LogManager.GetCurrentClassLogger();
        #endregion STATIC

        #region EVENTS

        /// <summary>
        /// (LaneIndex, OldProcessingState, NewProcessingState)
        /// </summary>
        [field: NonSerialized]
        public event Action<int, LaneProcessingState, LaneProcessingState> LanesStateChanged = (a, d, e) => { };


        #endregion EVENTS

        #region FIELDS

        /// <summary>
        /// Returned by IBinaryBase.Version, whose setter discards assigned values, so it keeps its
        /// default.
        /// </summary>
        private short _version;

        private string m_Version = CurrentVersion;

        private string m_RollDescription = string.Empty;

        private string m_InspectionMachineName = string.Empty;

        /// <summary>
        /// Null means FileNameWithoutExt falls back to the name computed from RollID and
        /// CreationTime.
        /// </summary>
        private string m_FileNameWithoutExt;

        private string m_RollID = string.Empty;

        /// <summary>
        /// A field initializer bypasses the RepeatConfig setter, so LaneStates keeps its own
        /// default size until the setter or a constructor resizes it.
        /// </summary>
        private IRepeatConfig m_RepeatConfig = new RepeatConfig(0, 0, 0, 0, 0, 0, 0, 0, false, Array.Empty<IWebLane>(), 0, 0, true);

        /// <summary>
        /// Reported as IBinaryBase.StorageSize, together with IsFixedSize false, for the
        /// variable-length binary payload.
        /// </summary>
        private int _fixedStorageSize = -1;

        private RollState m_State;

        #endregion FIELDS

        #region CONSTRUCTORS

        public RollTicket() { }

        /// <summary>
        /// Only records the directory the ticket came from; every other field keeps its default.
        /// </summary>
        public RollTicket(string ticketDirectory) => DeserializedFrom = ticketDirectory;

        public RollTicket
        (
            string serialNumber,
            string inspectionMachineName,
            bool inProduction,
            IOrder currentOrder,
            string rollID,
            string defaultDirectory,
            string ticketDirectory,
            string currentJobName
        )
        {
            IsProductionRoll = inProduction;
            // Suppresses RollTicketChanged while the fields are filled. The order matters:
            // CreationTime must be set before CreateUniqueRollId and GetRollIDWithTime, and
            // OrderID, OrderPosition and RollNumber must be set before GetInitialRollID.
            IsDeserializing = true;
            CreationTime = DateTime.Now;
            InspectionMachineName = inspectionMachineName;
            ArticleID = currentOrder.CurrentPosition.ArticleID;
            ArticleDescription = currentOrder.CurrentPosition.ArticleDescription;
            OrderID = currentOrder.OrderID;
            OrderDescription = currentOrder.OrderDescription;
            OrderPosition = currentOrder.CurrentPosition.Index;
            TemplateName = currentJobName;

            // A null serial number becomes "unknown", so the unique id still has a prefix.
            serialNumber ??= @"unknown";
            InspectionMachineSerialNumber = serialNumber;
            RollUniqueID = CreateUniqueRollId(InspectionMachineSerialNumber);
            DeserializedFrom = ticketDirectory;
            // Sized from the RepeatConfig the ticket holds at this point, which is the default
            // from the field initializer.
            LaneStates = new LaneProcessingState[RepeatConfig.LaneCount];

            if (inProduction)
            {
                // Takes the next roll number of the current position. For example, order "A1" at
                // position 2 with 4 rolls counted gives RollNumber 5 and, without an explicit id,
                // RollID "A1_2_5".
                RollNumber = currentOrder.CurrentPosition.CurrentRollCount + 1;
                RollID = GetInitialRollID(rollID);

                var rollIDWithTime = GetRollIDWithTime();
                var orderDirectory = new DirectoryInfo(currentOrder.Directory);
                // Stored relative to the ticket directory (two levels up, then the order folder,
                // then the id with time); AbsoluteDirectory resolves it against DeserializedFrom.
                RelativeDirectory = Path.Combine(@"..\..\", orderDirectory.Name, rollIDWithTime);
            }
            else
            {
                // Outside production the roll number comes from the RollCounter3 service, and the
                // roll lives directly in the default directory with no relative part.
                RollNumber = ((IRollCounterRead)(JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.RollCounter3] as IRollCounterReadService)).RollNumber;
                RollID = GetInitialRollID(null);
                RelativeDirectory = string.Empty;
                DeserializedFrom = defaultDirectory;
            }
            IsDeserializing = false;
        }

        public bool CorrectDirectoryName()
        {
            // Renames the roll folder on disk so its name matches the current RollID plus creation
            // time. It returns true only after a move, and it returns false for no need, an
            // identical target or any exception.
            if (!NeedsRenaming) return false;
            var root = Path.GetDirectoryName(AbsoluteDirectory);
            try
            {
                var newDirectory = Path.Combine(root, GetRollIDWithTime());
                if (newDirectory == AbsoluteDirectory)
                    return false;
                Directory.Move(AbsoluteDirectory, newDirectory);
                // Only a recorded relative path is rewritten, keeping its parent part and swapping
                // the last segment for the new name.
                if (!string.IsNullOrWhiteSpace(RelativeDirectory))
                    RelativeDirectory = Path.Combine(Path.GetDirectoryName(RelativeDirectory), GetRollIDWithTime());
                this.BackUpToDataDirectory();
                return true;
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// Compares just the last segment of AbsoluteDirectory with the name GetRollIDWithTime
        /// would give now.
        /// </summary>
        public bool NeedsRenaming => Path.GetFileName(AbsoluteDirectory) != GetRollIDWithTime();
        #endregion CONSTRUCTORS

        /// <summary>
        /// Creates an empty (dummy) ticket. Use TubeSystem.Objects.Orders.RollTicket.Empty to get an instance of it.
        /// </summary>
        /// <returns></returns>
        private static RollTicket CreateEmpty()
        {
            // IsDeserializing is set first in the initializer so the following sets do not raise
            // change events; assigning RepeatConfig here still runs UpdateLaneStates.
            var empty = new RollTicket
            {
                IsDeserializing = true,
                ArticleID = @"DEFAULT_JOB",
                RollNumber = 0,
                DeserializedFrom = PathTemp,
                RepeatConfig = new RepeatConfig(0, 0, 0, 0, 0, 0, 0, 0, false, Array.Empty<IWebLane>(), 0, 0, true),
                RelativeDirectory = string.Empty,
                CreationTime = DateTime.Now,
            };
            // No explicit id, so the id is built from OrderID and RollNumber 0 in the format
            // without a position.
            empty.RollID = empty.GetInitialRollID(null);
            empty.IsDeserializing = false;
            // Set after the initializer so the lane array stays empty regardless of what the
            // RepeatConfig setter produced.
            empty.LaneStates = Array.Empty<LaneProcessingState>();
            return empty;
        }


        #region PROPERTIES

        /// <summary>
        /// Determines if the roll was inspected in the production. If this is 
        /// true TemplateName should have a valid value. Otherwise CurrentJob should. 
        /// </summary>
        [XmlIgnore]
        public bool IsProductionRoll { get; private set; }

        /// <summary>
        /// Reflects the current State, unlike IsProductionRoll, which records how the ticket was
        /// created.
        /// </summary>
        [XmlIgnore]
        public bool IsInProduction => m_State == RollState.InProduction;

        public string Version
        {
            get => m_Version;
            set => m_Version = value;
        }

        public string RollUniqueID { get; set; } = string.Empty;

        /// <summary>
        /// The default of 64 lanes holds only until a constructor or UpdateLaneStates replaces the
        /// array.
        /// </summary>
        public LaneProcessingState[] LaneStates { get; set; } = new LaneProcessingState[64];

        public string ArticleDescription { get; set; } = string.Empty;

        public string ArticleID { get; set; } = string.Empty;

        public string OrderID { get; set; } = string.Empty;

        public string OrderDescription { get; set; } = string.Empty;

        public string Operator { get; set; } = string.Empty;

        public string InspectionMachineSerialNumber { get; set; } = string.Empty;

        public string TemplateName { get; set; } = string.Empty;

        public string RelativeDirectory { get; set; } = string.Empty;

        /// <summary>
        /// Not written to XML; it records where this instance was loaded from and is the base for
        /// AbsoluteDirectory.
        /// </summary>
        [XmlIgnore]
        public string DeserializedFrom { get; set; } = string.Empty;

        /// <summary>
        /// Roll number. Each scan is counted in the order the scan started.
        /// </summary>
        public int RollNumber { get; set; }

        /// <summary>
        /// Stays -1 until UpdateRollSize measures the directory.
        /// </summary>
        public long RollSize { get; private set; } = -1;

        public void UpdateRollSize()
        {
            RollSize = GetDirectoryUsed(AbsoluteDirectory);
        }

        public string RollDescription
        {
            get
            {
                string result = string.Empty;
                // For rolls numbered above zero, an empty stored description falls back to RollID.
                // SetValues copies this getter's result, so a clone holds that fallback as an
                // explicit description.
                if (RollNumber == 0) // default job
                {
                    result = ArticleID;
                }
                else
                {
                    result = string.IsNullOrEmpty(m_RollDescription) ? RollID : m_RollDescription;
                }
                return result;
            }
            set
            {
                if (m_RollDescription != value)
                {
                    m_RollDescription = value;
                    NotifyRollTicketChanged();
                }
            }
        }

        public string RollID
        {
            get => m_RollID;
            set
            {
                if (m_RollID != value)
                {
                    m_RollID = value;
                    NotifyRollTicketChanged();
                }
            }
        }

        /// <summary>
        /// The setter is internal; a change to BackedUp is stored without raising
        /// RollTicketChanged.
        /// </summary>
        [XmlSerializeNonPublic]
        public RollState State
        {
            get => m_State;
            internal set
            {
                if (m_State != value)
                {
                    m_State = value;
                    if (value != RollState.BackedUp)
                        NotifyRollTicketChanged();
                }
            }
        }

        public bool HasOrder => !string.IsNullOrWhiteSpace(OrderID) && UserMessages.NO_ORDER != OrderID;

        public int OrderPosition { get; set; }
        public string InspectionMachineName
        {
            get
            {
                // Falls back to the serial number when no name is set. Blank values are ignored by
                // the setter, so a name cannot be cleared.
                if (!string.IsNullOrWhiteSpace(m_InspectionMachineName))
                    return m_InspectionMachineName;
                return InspectionMachineSerialNumber;
            }
            set
            {
                if (!string.IsNullOrWhiteSpace(value) && value != m_InspectionMachineName)
                    m_InspectionMachineName = value;
            }
        }

        public int RepeatCounter { get; set; }

        public int DefectCounter { get; set; }

        public int InspectionOffCounter { get; set; }

        [DefaultValue(RollTicketUsage.Denied)]
        public RollTicketUsage AllowedUsage { get; set; }

        /// <summary>
        /// Hash that signs this roll ticket with the usage granted by the active license.
        /// </summary>
        [DefaultValue((string)null)]
        public string RollHash { get; set; }

        /// <summary>
        /// Returns false if the ticket has been manipulated outside of TubeScan/GigaView.
        /// </summary>
        [XmlIgnore]
        public bool IsValid => CalculateRollHash() == RollHash || CalculateRollHash_OLD() == RollHash;
        
        /// <summary>
        /// Updates the hash for this ticket to reflect the license.
        /// </summary>
        /// <returns>true, if a valid license for usage could be established</returns>
        public bool TryUpdateHash(RollTicketUsage explicitUsage = RollTicketUsage.Denied)
        {
            // Returns true only if Sign ran. A failed request leaves a still-valid existing
            // signature in place, and only an invalid one is reset to Denied with no hash.
            bool licensed = false;
            void Sign(RollTicketUsage u) // local method to inline this code pattern
            {
                // AllowedUsage must be assigned before hashing, because HashTicket includes it in
                // the hash.
                AllowedUsage = u;
                RollHash = CalculateRollHash();
                licensed = true;
            }

            if (JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.License] is Brilato.Licensing.ILicenseService licenses)
            {
                switch (explicitUsage)
                {
                    // With no explicit usage, the ticket gets the highest usage the license
                    // features allow: manage gives Editable, read gives Readable, neither signs
                    // nothing.
                    case RollTicketUsage.Denied: 
                        if (licenses.IsLicenseFeatureEnabled(Licenses.LicFLEXQLinkManageRoll))
                            Sign(RollTicketUsage.Editable);
                        else if (licenses.IsLicenseFeatureEnabled(Licenses.LicFLEXQLinkReadRoll))
                            Sign(RollTicketUsage.Readable);
                        break;
                    case RollTicketUsage.Readable:
                        if (licenses.IsReadableQLink())
                            Sign(explicitUsage);
                        break;
                    case RollTicketUsage.Editable:
                        if (licenses.IsWritableQLink())
                            Sign(explicitUsage);
                        break;
                    default:
                        // don't change
                        break;
                }

                // ticket is either being revoked, or has never had any license attached
                if (!licensed && !IsValid)
                {
                    AllowedUsage = RollTicketUsage.Denied;
                    RollHash = null;
                }
                return licensed;
            }
            else
            {
                // Without a license service nothing can be signed, so only the reset of an invalid
                // ticket runs.
                if (!licensed && !IsValid)
                {
                    AllowedUsage = RollTicketUsage.Denied;
                    RollHash = null;
                }
                return licensed;
            }
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        [DebuggerHidden]
        [DebuggerStepperBoundary]
        [SecurityCritical]
        private string CalculateRollHash()
        {
            // Feeds the hash in a fixed order (ticket fields, then the .tdf and .tdi fingerprints
            // under a path combined from OrderID), ends with an empty final block, and returns hex
            // pairs joined by dashes.
            var hash = SHA256.Create();
            HashTicket(hash);
            HashFileFingerPrint(hash, Path.Combine(OrderID, "rollmap.tdf"));
            HashFileFingerPrint(hash, Path.Combine(OrderID, "rollmap.tdi"));

            var eofCalc = new byte[0];
            hash.TransformFinalBlock(eofCalc, 0, 0);
            return BitConverter.ToString(hash.Hash);
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        [DebuggerHidden]
        [DebuggerStepperBoundary]
        [SecurityCritical]
        private string CalculateRollHash_OLD()
        {
            // Same sequence as CalculateRollHash, except that the two files are looked up under
            // AbsoluteDirectory; IsValid still accepts this result.
            var hash = SHA256.Create();
            HashTicket(hash);
            HashFileFingerPrint(hash, Path.Combine(AbsoluteDirectory, "rollmap.tdf"));
            HashFileFingerPrint(hash, Path.Combine(AbsoluteDirectory, "rollmap.tdi"));

            var eofCalc = new byte[0];
            hash.TransformFinalBlock(eofCalc, 0, 0);
            return BitConverter.ToString(hash.Hash);
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        [DebuggerHidden]
        [DebuggerStepperBoundary]
        [SecurityCritical]
        private void HashTicket(SHA256 hash)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new StreamWriter(stream))
                {
                    // The usage name, unique id and repeat count are written as text with no
                    // separators. Changing this order or format changes every hash, and existing
                    // tickets then fail IsValid.
                    writer.Write(AllowedUsage.ToString());
                    writer.Write(RollUniqueID);
                    writer.Write(RepeatCounter);
                    writer.Flush();
                }
                // ToArray still works after disposing the writer has closed the MemoryStream.
                var data = stream.ToArray();
                hash.TransformBlock(data, 0, data.Length, data, 0);
            }
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        [DebuggerHidden]
        [DebuggerStepperBoundary]
        [SecurityCritical]
        private void HashFileFingerPrint(SHA256 hash, string fileName)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    var fingerPrint = new byte[65536];

                    // A missing file adds nothing to the hash. An exception is logged and
                    // swallowed, and any bytes already fed stay in the hash.
                    if (File.Exists(fileName))
                    {
                        using (var fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            var read = fs.Read(fingerPrint, 0, fingerPrint.Length);
                            hash.TransformBlock(fingerPrint, 0, read, fingerPrint, 0);
                            // Bytes left beyond the first chunk. For a 100000-byte file, 65536 are
                            // read first, backstep is 34464, and n becomes 34464 for the second
                            // part.
                            var backstep = fs.Seek(0, SeekOrigin.End) - read;
                            if (backstep > 0)
                            {
                                var n = (int)Math.Min(fingerPrint.Length, backstep);
                                fs.Seek(n, SeekOrigin.End);
                                read = fs.Read(fingerPrint, 0, n);
                                hash.TransformBlock(fingerPrint, 0, read, fingerPrint, 0);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error hashing file {0}. It won't be viewable/editable. RollState={1}", fileName, State);
            }
        }

        /// <summary>
        /// Calculates the defect rate expressed in percentage of repeats/faults.
        /// </summary>
        [XmlIgnore]
        public double DefectRate
        {
            get
            {
                // All returns true for an empty array, so a ticket with no lanes also reports 100.
                if(LaneStates.All(p=> p == LaneProcessingState.Inhibited))
                    return 100;
                // For example, 5 defects and 3 uninspected repeats with the flag on give 8, and 8
                // * 100 / 200 repeats gives 4.0. With RepeatCounter 0 the double division yields
                // infinity or NaN instead of throwing.
                var bad = CountNotInsepctedAsBad ? DefectCounter + InspectionOffCounter : DefectCounter;
                return bad * 100.0 / RepeatCounter;
            }
        }

        /// <summary>
        /// For example, 1500 repeats at 320 mm each give 480 m.
        /// </summary>
        public double TotalLength_m => RepeatCounter * RepeatConfig.RepeatHeightMM / 1000.0;

        public double ToLength_m(double repeatCount) => repeatCount * RepeatConfig.RepeatHeightMM / 1000.0;
        public double ToLength_mm(double repeatCount) => repeatCount * RepeatConfig.RepeatHeightMM;
        public double ToRepeats(double length_mm) => length_mm / RepeatConfig.RepeatHeightMM;
        public double ToLabels(double repeatCount) => repeatCount * RepeatConfig.LaneCount;
        /// <summary>
        /// Repeats times lanes times images per lane, for example 10 * 4 * 2 = 80.
        /// </summary>
        public double ToImages(double repeatCount) => ToLabels(repeatCount) * RepeatConfig.ImagesPerLane;

        public IRepeatConfig RepeatConfig
        {
            get => m_RepeatConfig;
            set
            {
                // Only a reference check, so a new but equal config still goes through
                // UpdateLaneStates (existing lane states are kept).
                if (ReferenceEquals(value, m_RepeatConfig))
                    return;
                m_RepeatConfig = value;
                UpdateLaneStates(value);
            }
        }

        public bool CountNotInsepctedAsBad { get; set; }

        public int LastAutoCreatedUserWasteIndex { get; set; }

        public string AbsoluteDirectory
        {
            get
            {
                // A rooted RelativeDirectory replaces DeserializedFrom in Path.Combine.
                // GetFullPath resolves the "..\..\" prefix set by the production constructor, and
                // a path that is still relative is resolved against the current directory.
                var path = Path.Combine(DeserializedFrom, RelativeDirectory);
                if (string.IsNullOrWhiteSpace(path)) 
                    return string.Empty;
                return Path.GetFullPath(path);
            }
        }

        /// <summary>
        /// The timestamp setters are internal; ChangeState is the code here that stamps the
        /// per-state times.
        /// </summary>
        [XmlSerializeNonPublic] public DateTime CreationTime { get; internal set; }
        [XmlSerializeNonPublic] public DateTime PendingTime { get; internal set; }
        [XmlSerializeNonPublic] public DateTime SkippedTime { get; internal set; }
        [XmlSerializeNonPublic] public DateTime DeletedTime { get; internal set; }
        [XmlSerializeNonPublic] public DateTime SealedTime { get; internal set; }
        [XmlSerializeNonPublic] public DateTime FinishedTime { get; internal set; }
        [XmlSerializeNonPublic] public DateTime ArchivedTime { get; internal set; }
        [XmlSerializeNonPublic] public DateTime BackedUpTime { get; internal set; }

        public DateTime StateTime
        {
            get
            {
                switch (State)
                {
                    case RollState.Deleted: return DeletedTime;
                    case RollState.Finished: return FinishedTime;
                    case RollState.Pending: return PendingTime;
                    case RollState.Sealed: return SealedTime;
                    case RollState.Skipped: return SkippedTime;
                    case RollState.Archived: return ArchivedTime;
                    case RollState.BackedUp: return BackedUpTime;
                    // States without a timestamp, such as InProduction, report DateTime.MaxValue.
                    default: return DateTime.MaxValue;
                }
            }
        }

        public void ChangeState(RollState newState)
        {
            // The State setter raises its change event before the timestamp below is written, so
            // handlers that read StateTime see the previous value. Re-entering the current state
            // only refreshes its timestamp.
            if (newState != State)
                State = newState;
            var now = DateTime.Now;
            switch (newState)
            {
                case RollState.Pending: PendingTime = now; break;
                case RollState.Skipped: SkippedTime = now; break;
                case RollState.Deleted: DeletedTime = now; break;
                case RollState.Sealed: SealedTime = now; break;
                case RollState.Finished: FinishedTime = now; break;
                case RollState.Archived: ArchivedTime = now; break;
                case RollState.BackedUp: BackedUpTime = now; break;
            }
        }

        #endregion PROPERTIES

        #region PUBLIC METHODS

        public void ChangeLaneState(int lane, LaneProcessingState state)
        {
            // The lane index must lie within LaneStates, or the array access throws. A real change
            // raises LanesStateChanged first and then RollTicketChanged with the name
            // "LaneStates".
            var oldState = LaneStates[lane];
            var change = false;
            if (oldState != state)
            {
                change = true;
                LaneStates[lane] = state;
                LanesStateChanged(lane, oldState, state);
            }

            if (change)
                NotifyRollTicketChanged(nameof(LaneStates));
        }

        public void ChangeLaneStates(LaneProcessingState[] states)
        {
            // Extra entries on either side are ignored; 6 states applied to 4 lanes change only
            // lanes 0 to 3.
            var n = Math.Min(states.Length, LaneStates.Length);
            for (var i = 0; i < n; i++)
            {
                ChangeLaneState(i,states[i]);
            }
        }

        private void SetValues(IRollTicket other)
        {
            // Suppresses change events for the bulk copy. The setters still run, so RollID and
            // RollDescription are stored through them.
            IsDeserializing = true;
            RollID = other.RollID;

            Operator = other.Operator;
            RollUniqueID = other.RollUniqueID;
            ArticleID = other.ArticleID;
            ArticleDescription = other.ArticleDescription;
            RollNumber = other.RollNumber;
            RelativeDirectory = other.RelativeDirectory;
            DeserializedFrom = other.DeserializedFrom;
            InspectionMachineName = other.InspectionMachineName;
            InspectionMachineSerialNumber = other.InspectionMachineSerialNumber;
            OrderID = other.OrderID;
            OrderDescription = other.OrderDescription;
            OrderPosition = other.OrderPosition;
            RollDescription = other.RollDescription;
            RepeatCounter = other.RepeatCounter;
            DefectCounter = other.DefectCounter;
            InspectionOffCounter = other.InspectionOffCounter;
            FileNameWithoutExt = other.FileNameWithoutExt;
            LastAutoCreatedUserWasteIndex = other.LastAutoCreatedUserWasteIndex;
            CountNotInsepctedAsBad = other.CountNotInsepctedAsBad;
            if (other is RollTicket otherTicket)
            {
                TemplateName = otherTicket.TemplateName;
                LostMeters = otherTicket.LostMeters;
            }
            // Lane states beyond this ticket's current array length are not carried over, even
            // when the RepeatConfig assigned below then enlarges the array.
            var n = Math.Min(other.LaneStates.Length, LaneStates.Length);
            for (var i = 0; i < n; i++)
            {
                LaneStates[i] = other.LaneStates[i];
            }
            CreationTime = other.CreationTime;
            PendingTime = other.PendingTime;
            DeletedTime = other.DeletedTime;
            SkippedTime = other.SkippedTime;
            SealedTime = other.SealedTime;
            FinishedTime = other.FinishedTime;            
            ArchivedTime = other.ArchivedTime;
            AllowedUsage = other.AllowedUsage;
            RollHash = other.RollHash;
            State = other.State;
            Version = other.Version;
            // A new RepeatConfig built from the other's always passes the setter's reference
            // check, so the lane array is resized to its lane count with the copied states kept.
            if(other.RepeatConfig != null) this.RepeatConfig = new RepeatConfig(other.RepeatConfig);
            IsDeserializing = false;
        }

        public override string ToString()
        {
            return RollID;
        }

        public bool IsSameRollAs(IRollTicket other)
        {
            // Roll identity is the RollUniqueID string, not RollID or reference equality; a null
            // ticket is never the same roll.
            return other != null && RollUniqueID.Equals(other.RollUniqueID);
        }

        public bool IsSameRollAs(string uniqueRollID)
        {
            return RollUniqueID.Equals(uniqueRollID);
        }

        public bool IsEmpty => IsSameRollAs(Empty);

        #endregion PUBLIC METHODS

        #region IRollTicketStore

        public byte[] Store()
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                // Serializes every serializable instance field; the NonSerialized event field is
                // left out, and the static event is not instance data.
                formatter.Serialize(stream, this);

                return stream.ToArray();
            }
        }

        public void Load(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                var formatter = new BinaryFormatter();
                // Deserializes into a temporary ticket and copies its values into this one, so
                // this instance and its event subscribers stay in place.
                var temp = (RollTicket)formatter.Deserialize(stream);
                SetValues(temp);
            }
        }
        #endregion IRollTicketStore

        #region IBinaryAccess

        int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            byte[] b = Store();

            // Framed as an Int32 length followed by the payload, so the reported size is the
            // payload length plus 4, for example 1200 becomes 1204. BinaryRead reads the same
            // framing and ignores the object version it is given.
            writer.Write(b.Length);
            writer.Write(b);
            
            return b.Length + 4;
        }

        int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            var length = reader.ReadInt32();
            var bytes = reader.ReadBytes(length);
            Load(bytes);
            return length + 4;
        }

        #endregion IBinaryAccess

        short IBinaryBase.Version
        {
            get
            {
                return _version;
            }
            set { }
        }

        bool IBinaryBase.IsFixedSize
        {
            get
            {
                return false;
            }
        }

        int IBinaryBase.StorageSize
        {
            get
            {
                return _fixedStorageSize;
            }
        }

        public RollTicket Clone()
        {
            RollTicket result = new RollTicket();
            // The clone gets values only; no event subscribers are copied, and no change
            // notifications fire during the copy.
            result.SetValues(this);
            return result;
        }

        /// <summary>
        /// CallerMemberName makes the reported property name "FireChangeNotification"; the event is
        /// still suppressed while IsDeserializing is set.
        /// </summary>
        public void FireChangeNotification() => NotifyRollTicketChanged();

        [XmlIgnore]
        public DateTime CreationDate => CreationTime;  

        [XmlIgnore]
        public string FileNameWithoutExt
        {
            get => m_FileNameWithoutExt ?? CorrectedFileNameWithoutExt;
            set => m_FileNameWithoutExt = value;
        }

        public string CorrectedFileNameWithoutExt => GetRollIDWithTime();

        [XmlIgnore]
        public bool IsDeserializing { get; set; }

        public double LostMeters { get; set; }

        /// <summary>
        /// For example, 2.4 m lost at a 320 mm repeat height gives 7.5 repeats.
        /// </summary>
        public double LostRepeats => 1000.0 * LostMeters / RepeatConfig.RepeatHeightMM;

        internal string GetInitialRollID(string rollID)
        {
            // A blank id builds one from the order. For example, order "A1" at position 3 with
            // roll 7 gives "A1_3_7", and position 0 gives "A1_7".
            if (string.IsNullOrWhiteSpace(rollID))
            {
                if (OrderPosition > 0)
                {
                    return $"{OrderID}_{OrderPosition}_{RollNumber}";
                }
                else
                {
                    return $"{OrderID}_{RollNumber}";
                }
            }
            else
            {
                return rollID;
            }
        }

        internal string CreateUniqueRollId(string serialNumber)
        {
            // Combines the serial number with the creation time, so CreationTime must already be
            // set when this is called.
            return $"{serialNumber}_{CreationTime.ToString(CasualDateTimeFormat)}";
        }

        internal string GetRollIDWithTime()
        {
            // Replaces spaces in RollID with underscores and appends the creation time. The result
            // names the roll folder (see CorrectDirectoryName) and is the default
            // FileNameWithoutExt.
            var clean = MakeSafeFileName(RollID, new[] { ' ' }, '_');
            return $"{clean}_{CreationTime.ToString(CasualDateTimeFormat)}";
        }

        public void UpdateCounter(int repeats, int defects, int notInspected)
        {
            // Raises no change event. Because the hash includes RepeatCounter, a new count stops
            // matching the stored RollHash until TryUpdateHash signs the ticket again.
            RepeatCounter = repeats;
            DefectCounter = defects;
            InspectionOffCounter = notInspected;
        }

        /// <summary>
        /// Updates the lane states array to the number of possible lanes.
        /// </summary>
        /// <param name="repeatConfig"></param>
        public void UpdateLaneStates(IRepeatConfig repeatConfig)
        {

            var laneCount = repeatConfig.LaneCount;
            if (LaneStates == null || LaneStates.Length == 0)
            {
                // A null or empty array is replaced by a fresh one with all lanes at the enum
                // default.
                LaneStates = new LaneProcessingState[laneCount];
                return;
            }
            var updated = new LaneProcessingState[laneCount];
            // Keeps the common prefix: going from 4 to 6 lanes keeps 4 states and adds 2 defaults,
            // and going from 6 to 4 drops the last 2. No change event is raised.
            for (int i = 0, n = Math.Min(laneCount, LaneStates.Length); i < n; i++)
            {
                updated[i] = LaneStates[i];
            }
            LaneStates = updated;
        }

        private void NotifyRollTicketChanged([CallerMemberName]string propertyName = "")
        {
            // Every change notification in the class goes through here, so IsDeserializing
            // silences all of them at once.
            if (!IsDeserializing)
                RollTicketChanged(this, propertyName);
        }
    }
}

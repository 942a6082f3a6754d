/*
 * Holds the QLink system settings as an object that reports property changes: flags for roll
 * renaming, overwriting archived rolls, NAS use and the editor process, disk-space thresholds,
 * remote command templates, and the regular expressions that split roll input into named parts.
 * Every setter except NetworkInfoCommand and IsDeserializing stores the new value and raises
 * PropertyChanged only when it differs from the old one. InputExpression depends on
 * RollInfoInputMode: in the predefined mode it returns the built-in pattern whatever is stored.
 * InputGroupNames re-parses the stored pattern on every read. Properties marked XmlIgnore hold
 * runtime values only and are left out of the XML form.
 */
using System.Collections.Generic;
using System.ComponentModel;
using AuxiliaryFunctions;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using JalbeNix.Serialization.Xml;
using TubeContracts.QLink;
using JalbeNix.ServiceRegistry;

namespace Brilato.Core.SystemSettings.QLink
{
    /// <summary>
    /// The two attributes place this object in system storage under a fixed XML file name. Because
    /// setters compare before assigning, writing the same value again, as a reload might, raises no
    /// notification.
    /// </summary>
    [SaveAs("QLinkConfiguration.xml")]
    [StoreIn(StoreIn.System)]
    public class QLinkConfiguration : NotifyPropertyChanged, ICustomDeserializable, IQLinkSettings, ISettings
    {
        /// <summary>
        /// A new one-element array is built on every read, so this instance answers only to the
        /// QLink settings kind.
        /// </summary>
        public IEnumerable<SettingsType> Types => new[] {SettingsType.QLink};

        private bool m_LoadArticleAutomatically;
        private bool m_AllowOrderSwitchOnRollRenaming;
        private bool m_AllowRollSpliceOnRollRenaming;
        private bool m_AllowOverwriteArchivedRolls;
        /// <summary>
        /// Starts at 0 MB; the setter accepts any int, negatives included, with no range check.
        /// </summary>
        private int m_OverwriteArchivedRollsMinimumSpaceMB;
        private bool m_NasInUse ;
        private bool m_ShutdownNas;
        /// <summary>
        /// Unlike the other string fields this one starts as null, so the first set of an empty
        /// string still counts as a change and notifies.
        /// </summary>
        private string m_MacAddress ;
        private bool m_PrenameRolls;
        private bool m_UseProductionWithoutQLink;
        private bool m_ShowQLinkButtonAlsoForArchiver;
        private bool m_AllowUserToKillEditorProcess;
        private bool m_UseJobManagement = true;
        /// <summary>
        /// Starts equal to the built-in pattern, so switching to a custom input mode shows that
        /// pattern until a different one is assigned.
        /// </summary>
        private string m_InputExpression = s_DefaultExpression;
        /// <summary>
        /// The RollID group is greedy and the lane part is anchored to the end, so the last
        /// underscore followed by digits wins: "ABC_12_3" gives RollID "ABC_12" and Lane "3", while
        /// "ABC_x" does not match at all.
        /// </summary>
        private string m_LoadRollBarcodeRegex = $"(?'{nqConst.KeyName_RollID}'(.+))(_(?'{nqConst.KeyName_Lane}'\\d+))$";
        /// <summary>
        /// Starts by referencing the shared static default array, not a copy of it.
        /// </summary>
        private string[] m_NamedCaptureGroups = s_DefaultNamedCaptureGroups;
        private QLinkExpressionInputMode m_InputMode = QLinkExpressionInputMode.PredefinedNqRollIDInput;
        private string m_PressName = string.Empty;
        private string m_PublicQLinkIPAddress = string.Empty;
        private string m_PublicQLinkHostName = string.Empty;
        private string m_PublicQLinkMacAddress = string.Empty;
        /// <summary>
        /// These command strings and the format templates below hold composite-format slots such as
        /// {0} and {1}.
        /// </summary>
        private string m_CommunicationCommand = "plink.exe";
        /// <summary>
        /// A two-slot format string; its setter does no check on how many slots it holds.
        /// </summary>
        private string m_Login = "{0} -P 22 -ssh -l admin -pw PASSWORD_PLACEHOLDER -v {1}";
        private string m_ShutDownCommand = "poweroff";
        private string m_NSLookupCommand = "nslookup {0}";
        /// <summary>
        /// One comma-separated string, not a list; the default names two devices.
        /// </summary>
        private string m_NetworkDevices = "eth0,eth1";
        /// <summary>
        /// Defaults leave the warning level above the minimum (100 GB against 20 GB), but the
        /// setters do not enforce that order.
        /// </summary>
        private int m_MinOrdersSpaceGB = 20;
        private int m_WarnOrdersSpaceGB = 100;
        private bool m_EditorAutoStart = true;

        public QLinkExpressionInputMode RollInfoInputMode
        {
            get => m_InputMode;
            set
            {
                if (m_InputMode != value)
                {
                    m_InputMode = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool AllowOrderSwitchOnRollRenaming
        {
            get => m_AllowOrderSwitchOnRollRenaming;
            set
            {
                if (value != m_AllowOrderSwitchOnRollRenaming)
                {
                    m_AllowOrderSwitchOnRollRenaming = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("Value <= 0 prevents size checks.")]
        public int WarnOrdersSpaceGB
        {
            get => m_WarnOrdersSpaceGB;
            set
            {
                if (value != m_WarnOrdersSpaceGB)
                {
                    m_WarnOrdersSpaceGB = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("If available space is less then min, production will be disabled. Value <= 0 prevents size checks.")]
        public int MinOrdersSpaceGB
        {
            get => m_MinOrdersSpaceGB;
            set
            {
                if (value != m_MinOrdersSpaceGB)
                {
                    m_MinOrdersSpaceGB = value;
                    NotifyPropertyChange();
                    
                }
            }
        }

        public bool AllowRollSpliceOnRollRenaming
        {
            get => m_AllowRollSpliceOnRollRenaming;
            set
            {
                if (value != m_AllowRollSpliceOnRollRenaming)
                {
                    m_AllowRollSpliceOnRollRenaming = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool AllowOverwriteArchivedRolls
        {
            get => m_AllowOverwriteArchivedRolls;
            set
            {
                if (value != m_AllowOverwriteArchivedRolls)
                {
                    m_AllowOverwriteArchivedRolls = value;
                    NotifyPropertyChange();
                }
            }
        }

        public int OverwriteArchivedRollsMinimumSpaceMB
        {
            get => m_OverwriteArchivedRollsMinimumSpaceMB;
            set
            {
                if (value != m_OverwriteArchivedRollsMinimumSpaceMB)
                {
                    m_OverwriteArchivedRollsMinimumSpaceMB = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool UseJobManagement
        {
            get => m_UseJobManagement;
            set
            {
                if (m_UseJobManagement != value)
                {
                    m_UseJobManagement = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("If true, name of next roll must be set before roll reset.")]
        public bool PrenameRolls
        {
            get => m_PrenameRolls;
            set
            {
                if (m_PrenameRolls != value)
                {
                    m_PrenameRolls = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("If true, production button is visible and you can use OrderID, ArticleID and RollID without QLink")]
        public bool UseProductionWithoutQLink
        {
            get => m_UseProductionWithoutQLink;
            set
            {
                if (m_UseProductionWithoutQLink != value)
                {
                    m_UseProductionWithoutQLink = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool LoadArticleAutomatically
        {
            get => m_LoadArticleAutomatically;
            set
            {
                if (m_LoadArticleAutomatically != value)
                {
                    m_LoadArticleAutomatically = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool NasInUse
        {
            get => m_NasInUse;
            set
            {
                if (value != m_NasInUse)
                {
                    m_NasInUse = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool ShutdownNas
        {
            get => m_ShutdownNas;
            set
            {
                if (value != m_ShutdownNas)
                {
                    m_ShutdownNas = value;
                    NotifyPropertyChange();
                }
            }
        }

        public string MacAddress
        {
            get => m_MacAddress;
            set
            {
                if (value != m_MacAddress)
                {
                    m_MacAddress = value;
                    NotifyPropertyChange();
                }
            }
        }

        public string PressName
        {
            get => m_PressName;
            set
            {
                if (value != m_PressName)
                {
                    m_PressName = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Excluded from XML serialization, so after a load it holds the empty default until code
        /// sets it at runtime; the same holds for the next two properties.
        /// </summary>
        [XmlIgnore]
        public string PublicQLinkIPAddress
        {
            get => m_PublicQLinkIPAddress;
            set
            {
                if (value != m_PublicQLinkIPAddress)
                {
                    m_PublicQLinkIPAddress = value;
                    NotifyPropertyChange();
                }
            }
        }

        [XmlIgnore]
        public string PublicQLinkHostName
        {
            get => m_PublicQLinkHostName;
            set
            {
                if (value != m_PublicQLinkHostName)
                {
                    m_PublicQLinkHostName = value;
                    NotifyPropertyChange();
                }
            }
        }

        [XmlIgnore]
        public string PublicQLinkMacAddress
        {
            get => m_PublicQLinkMacAddress;
            set
            {
                if (value != m_PublicQLinkMacAddress)
                {
                    m_PublicQLinkMacAddress = value;
                    NotifyPropertyChange();
                }
            }
        }

        public string CommunicationCommand
        {
            get => m_CommunicationCommand;
            set
            {
                if (value != m_CommunicationCommand)
                {
                    m_CommunicationCommand = value;
                    NotifyPropertyChange();
                }
            }
        }

        public string Login
        {
            get => m_Login;
            set
            {
                if (value != m_Login)
                {
                    m_Login = value;
                    NotifyPropertyChange();
                }
            }
        }

        public string ShutDownCommand
        {
            get => m_ShutDownCommand;
            set
            {
                if (value != m_ShutDownCommand)
                {
                    m_ShutDownCommand = value;
                    NotifyPropertyChange();
                }
            }
        }

        public string NSLookupCommand
        {
            get => m_NSLookupCommand;
            set
            {
                if (value != m_NSLookupCommand)
                {
                    m_NSLookupCommand = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// A plain auto-property: changing it raises no PropertyChanged, unlike the properties
        /// around it.
        /// </summary>
        public string NetworkInfoCommand { get; set; } = "ifconfig {0}";

        public string NetworkDevices
        {
            get => m_NetworkDevices;
            set
            {
                if (value != m_NetworkDevices)
                {
                    m_NetworkDevices = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Default group names in the order order, article, roll, matching the three named groups
        /// of the built-in input pattern.
        /// </summary>
        private static readonly string[] s_DefaultNamedCaptureGroups = { nqConst.KeyName_OrderID, nqConst.KeyName_ArticleID, nqConst.KeyName_RollID };

        public string[] NamedCaptureGroups
        {
            get => m_NamedCaptureGroups;
            set
            {
                // Compares array references, so assigning a new array with identical contents
                // still counts as a change and notifies.
                if (m_NamedCaptureGroups != value)
                {
                    m_NamedCaptureGroups = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Built-in pattern: RollID wraps the whole "order.article-suffix" token. For
        /// "TestOrder.TestArticle-01" OrderID is "TestOrder", ArticleID is "TestArticle" and RollID
        /// is the full string. It has no anchors, so it can also match inside longer text.
        /// </summary>
        private static readonly string s_DefaultExpression = $"(?<{nqConst.KeyName_RollID}>(?<{nqConst.KeyName_OrderID}>[\\w]+)\\.(?<{nqConst.KeyName_ArticleID}>[\\w]+)-[\\w]+)";

        public string InputExpression
        {
            get
            {
                // In the predefined mode the stored custom pattern is hidden, not lost; switching
                // modes exposes it again.
                if (m_InputMode == QLinkExpressionInputMode.PredefinedNqRollIDInput)
                {
                    return s_DefaultExpression;
                }

                return m_InputExpression;
            }
            set
            {
                // Compares against the stored field, not the getter, so in the predefined mode an
                // assignment is still stored and notified although reads keep returning the
                // built-in pattern.
                if (m_InputExpression != value)
                {
                    m_InputExpression = value;
                    NotifyPropertyChange();
                    // InputGroupNames is derived from the stored pattern and has no setter, so its
                    // change has to be announced here.
                    NotifyPropertyChange(nameof(InputGroupNames));
                }
            }
        }

        public string LoadRollBarcodeRegex
        {
            get => m_LoadRollBarcodeRegex;
            set
            {
                if (value != m_LoadRollBarcodeRegex)
                {
                    m_LoadRollBarcodeRegex = value;
                    NotifyPropertyChange();
                }
            }
        }

        public string[] InputGroupNames
        {
            get
            {
                try
                {
                    // Parses the stored field, not the mode-dependent getter, on each read.
                    // Regex.GetGroupNames lists "0" for the whole match first, then the named
                    // groups; for the built-in pattern that is "0" followed by the RollID, OrderID
                    // and ArticleID key names.
                    return new Regex(m_InputExpression).GetGroupNames();
                }
                catch
                {
                    // Any construction failure, for example an unbalanced pattern such as "(" or a
                    // null pattern, yields an empty array instead of an exception, so bindings on
                    // this property keep working while the user is still typing.
                    return new string[0];
                }
            }
        }

        /// <summary>
        /// Sample input whose last argument is a barcode that the built-in pattern splits into the
        /// first two strings.
        /// </summary>
        private IRollInfoInput m_LastSampleRollInput = new RollInfoInput("TestOrder", "TestArticle", "01", "TestOrder.TestArticle-01");
        public IRollInfoInput LastSampleRollInput
        {
            get => m_LastSampleRollInput;
            set
            {
                // Reference comparison: a different object with the same content still notifies.
                if(m_LastSampleRollInput != value)
                {
                    m_LastSampleRollInput = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool ShowQLinkButtonAlsoForArchiver
        {
            get => m_ShowQLinkButtonAlsoForArchiver;
            set
            {
                if (value != m_ShowQLinkButtonAlsoForArchiver)
                {
                    m_ShowQLinkButtonAlsoForArchiver = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Not serialized and not notified; it is set and read only from outside this class.
        /// </summary>
        [XmlIgnore]
        public bool IsDeserializing { get; set; }

        public bool EditorAutoStart
        {
            get => m_EditorAutoStart;
            set
            {
                if (value != m_EditorAutoStart)
                {
                    m_EditorAutoStart = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool AllowUserToKillEditorProcess
        {
            get => m_AllowUserToKillEditorProcess;
            set
            {
                if (value != m_AllowUserToKillEditorProcess)
                {
                    m_AllowUserToKillEditorProcess = value;
                    NotifyPropertyChange();
                }
            }
        }

        private const string s_DefaultSampleOrderID = "TestOrder";
        private const string s_DefaultSampleArticleID = "TestArticle";
        private const string s_DefaultSampleRollNumber = "01";
        private const string s_DefaultSampleBarcode = "TestOrder.TestArticle-01";

        public QLinkConfiguration()
        {
        }
    }
}

using System.ComponentModel;
using TubeContracts.QLink;

namespace Brilato.Core.SystemSettings.QLink
{
    /// <summary>
    /// Settings for the remote archive device and for how roll names are imported.
    /// </summary>
    public interface IQLinkSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// An unique Article Name is required as user feedback if renaming the Production roll. Swapping order message is optional. (main settingsset)
        /// Used, when imported roll-names are resulting in identical full roll-names.
        /// </summary>
        bool AllowOrderSwitchOnRollRenaming { get; set; }

        /// <summary>
        /// An unique Article Name is required as user feedback if renaming the Production roll. Splicing rolls message is optional. (main settingsset)
        /// Used, when imported roll-names are resulting in identical full roll-names.
        /// </summary>
        bool AllowRollSpliceOnRollRenaming { get; set; }

        /// <summary>
        /// Warning message is shown as user feedback if overwriting archived roll on QLink. (main settingsset)
        /// Used, when an identical roll-name is import-processed on the QLink drive share.
        /// </summary>
        bool AllowOverwriteArchivedRolls { get; set; }

        /// <summary>
        /// Minimum space on local disk (C:\) to enable overwrite of archived rolls (on QLink). In MBytes. (main settingsset)
        /// Used as a safeguard when overwriting stored data on the local drive (Archives).
        /// </summary>
        int OverwriteArchivedRollsMinimumSpaceMB { get; set; }

        /// <summary>
        /// Command to get network information from remote QLink device. (main settingsset)
        /// </summary>
        string CommunicationCommand { get; set; }

        /// <summary>
        /// Expression used to parse the file name of a sample roll into the various roll number parts. (main settingsset)
        /// </summary>
        string InputExpression { get; set; }

        /// <summary>
        /// Flag indicating whether the the qlink settings are currently deserializing. (main settingsset)
        /// </summary>
        bool IsDeserializing { get; set; }

        /// <summary>
        /// Stores the last sample roll input that was used to initialize production rolls. (main settingsset)
        /// </summary>
        IRollInfoInput LastSampleRollInput { get; set; }

        /// <summary>
        /// Automatically load article if we are in setup mode. On for new Tubes by default. (main settingsset)
        /// Relevant for QLink-Template style, where the Production-roll publish permission is defined on Article level. 
        /// If True, any Article-level permission is omitted.
        /// </summary>
        bool LoadArticleAutomatically { get; set; }

        /// <summary>
        /// The windows logon to the remotely connected qlink device. (main settingsset)
        /// </summary>
        string Login { get; set; }

        /// <summary>
        /// The MAC address of the remote QLink device; This address is used to send the shutdown message to
        /// the qlink device via the server when shutting down both programs. (main settingsset)
        /// </summary>
        string MacAddress { get; set; }

        /// <summary>
        /// Production is disabled when the orders folder has less free space, in GB; 0 or less: no check.
        /// </summary>
        int MinOrdersSpaceGB { get; set; }

        /// <summary>
        /// A warning is shown when the orders folder has less free space, in GB; 0 or less: no check.
        /// </summary>
        int WarnOrdersSpaceGB { get; set; }

        /// <summary>
        /// The names of groups in InputExpression. Parsing depends on both values staying in step.
        /// </summary>
        string[] NamedCaptureGroups { get; set; }

        /// <summary>
        /// Tells whether a network drive is used.
        /// </summary>
        bool NasInUse { get; set; }

        /// <summary>
        /// The connection names to all available network devices (may or may not be nas devices). (main settingsset)
        /// </summary>
        string NetworkDevices { get; set; }

        /// <summary>
        /// Command to check network connectivity to remote QLink device. (main settingsset)
        /// </summary>
        string NetworkInfoCommand { get; set; }

        /// <summary>
        /// Command to check network connectivity of remote Qlink device. (main settingsset)
        /// </summary>
        string NSLookupCommand { get; set; }

        /// <summary>
        /// The name of the printing press the remote QLink device is situated at. (main settingsset)
        /// </summary>
        string PressName { get; set; }

        /// <summary>
        /// The DNS of the remote QLink device. (main settingsset)
        /// </summary>
        string PublicQLinkHostName { get; set; }

        /// <summary>
        /// The IP address of the remote QLink device. (main settingsset)
        /// </summary>
        string PublicQLinkIPAddress { get; set; }

        /// <summary>
        /// Beside MacAddress, which is the one the shutdown message goes to.
        /// </summary>
        string PublicQLinkMacAddress { get; set; }

        /// <summary>
        /// Flag used to indicate how the roll information, such as order id and order roll id, are read; 
        /// By reading the article from the articles.xml configuration file or by parsing a manually entered file name. (main settingsset)
        /// </summary>
        QLinkExpressionInputMode RollInfoInputMode { get; set; }

        /// <summary>
        /// Command to shutdown remote QLink device. (main settingsset)
        /// </summary>
        string ShutDownCommand { get; set; }

        /// <summary>
        /// Flag indicating whether the remote QLink device should also be shutdown when shutting down the Tube. (main settingsset)
        /// </summary>
        bool ShutdownNas { get; set; }

        /// <summary>
        /// If QLink import must result in JobID being available in production data set ID: JobId. (main settingsset)
        /// </summary>
        bool UseJobManagement { get; set; }

        /// <summary>
        /// Makes the QLink-button and it's resulting process active with the Archiver system state. (main settingsset)
        /// </summary>
        bool ShowQLinkButtonAlsoForArchiver { get; set; }

        /// <summary>
        /// Lets production run without the remote archive device.
        /// </summary>
        bool UseProductionWithoutQLink { get; set; }

        /// <summary>
        /// Start Editor process at Tube production start. (main settingsset)
        /// </summary>
        bool EditorAutoStart { get; set; }

        /// <summary>
        /// Let the operator to kill Editor process after warning if Editor is unavailable and sequence breaks. (main settingsset)
        /// </summary>
        bool AllowUserToKillEditorProcess { get; set; }

        /// <summary>
        /// A roll ID given during production names the next roll instead of the one in production.
        /// </summary>
        bool PrenameRolls { get; set; }

        /// <summary>
        /// The names of the groups that InputExpression holds.
        /// </summary>
        string[] InputGroupNames { get; }
    }
}

/*
 * Defines the QLink settings contract: roll renaming rules, the input expression with its named
 * capture groups, the roll info input mode, network and shutdown commands, and NAS and job
 * management switches. It extends INotifyPropertyChanged so bound views can observe changes. Every
 * member except InputGroupNames is read-write.
 */
using System.ComponentModel;

namespace Brilato.Core.SystemSettings.QLink
{
    public interface IQLinkSettings : INotifyPropertyChanged
    {
        bool AllowOrderSwitchOnRollRenaming { get; set; }
        bool AllowRollSpliceOnRollRenaming { get; set; }
        string CommunicationCommand { get; set; }
        string InputExpression { get; set; }
        bool IsDeserializing { get; set; }
        Brilato.Core.SystemSettings.QLink.RollInfoInput LastSampleRollInput { get; set; }
        bool LoadArticleAutomatically { get; set; }
        string Login { get; set; }
        string MacAddress { get; set; }
        string[] NamedCaptureGroups { get; set; }
        bool NasInUse { get; set; }
        string NetworkDevices { get; set; }
        string NetworkInfoCommand { get; set; }
        string NSLookupCommand { get; set; }
        string PressName { get; set; }
        string PublicQLinkHostName { get; set; }
        string PublicQLinkIPAddress { get; set; }
        string PublicQLinkMacAddress { get; set; }
        /// <summary>
        /// RollInfoInput reads this mode in Equals and GetHashCode to choose which fields identify
        /// a roll.
        /// </summary>
        TubeContracts.QLink.QLinkExpressionInputMode RollInfoInputMode { get; set; }
        string ShutDownCommand { get; set; }
        bool ShutdownNas { get; set; }
        bool UseJobManagement { get; set; }
        bool PrenameRolls { get; set; }
        bool UseProductionWithoutQLink { get; set; }

        string[] InputGroupNames { get; }
    }
}

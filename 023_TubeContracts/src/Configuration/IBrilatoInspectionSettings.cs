using System.ComponentModel;

namespace TubeContracts.Configuration
{
    /// <summary>
    /// Inspection settings kept as named sets (colour and light inspection); the selected key
    /// picks the set in use.
    /// </summary>
    public interface IBrilatoInspectionSettings : INotifyPropertyChanged
    {
        string SelectedSettingsKey { get; set; }
    }
}

namespace TubeContracts.Configuration
{
  using System.ComponentModel;

  /// <summary>
  /// IO settings for stripe and encoder timing, with change notification.
  /// </summary>
  public interface IIOControlSettings : INotifyPropertyChanged
  {
    bool OutputSignalsEnabled { get; set; }

    bool DefectControlForCurrentModeEnabled { get; set; }

    bool RewinderControlForCurrentModeEnabled { get; set; }

    bool AlarmControlEnabled { get; set; }

    bool QueueClearedSignal { get; }

    int DefectControlToggleCounter { get; }

    int SlowDownToggleCounter { get; }

    TubeContracts.Enums.SignalTypes EnabledSignals { get; }

    TubeContracts.Enums.DefectSignalOutputMethod DefectControlMethod { get; }

    TubeContracts.Enums.RewindHandling RewindHandling { get; }
  }
}

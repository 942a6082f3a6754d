namespace TubeContracts.Configuration
{
  using System.ComponentModel;

  /// <summary>
  /// IO settings for stripe and encoder timing, with change notification.
  /// </summary>
  public interface IIOControlSettings : INotifyPropertyChanged
  {
    bool OutputSignalsEnabled { get; }

    bool DefectControlForCurrentModeEnabled { get; }

    bool RewinderControlForCurrentModeEnabled { get; }

    bool AlarmControlEnabled { get; }

    bool QueueClearedSignal { get; }

    int DefectControlToggleCounter { get; }

    int SlowDownToggleCounter { get; }

    TubeContracts.Enums.SignalTypes EnabledSignals { get; }

    TubeContracts.Enums.DefectSignalOutputMethod DefectControlMethod { get; }

    TubeContracts.Enums.RewindHandling RewindHandling { get; }
  }
}

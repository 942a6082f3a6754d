namespace TubeContracts.Configuration
{
  using System.ComponentModel;

  /// <summary>
  /// IO settings for stripe and encoder timing, with change notification.
  /// </summary>
  public interface IIOControlSettings : INotifyPropertyChanged
  {
    int StripeHeight { get; set; }

    int StripeAdjust { get; set; }

    int DefectIO1 { get; set; }

    int DefectIO2 { get; set; }

    int DefectIOCount1 { get; set; }

    int DefectIOCount2 { get; set; }

    bool EncoderIsPresent { get; set; }

    bool TriggerWhenStopped { get; set; }

    bool InvertEncoderDirection { get; set; }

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

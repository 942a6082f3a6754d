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

    /// <summary>The inspection-active output stays on for repeats that cannot be inspected.</summary>
    bool InspectionActiveIfNotProcessible { get; }

    /// <summary>The inspection-active output pin is taken by another use.</summary>
    bool InspectionActiveOccupied { get; }

    /// <summary>The outputs are switched by hand, not by the inspection.</summary>
    bool IOManuallyActivated { get; }

    /// <summary>The smallest lane defect that sets the defect output.</summary>
    TubeContracts.Enums.LaneDefectSize InspectionDefectSize { get; }

    bool DistanceMonitoring { get; }
  }
}

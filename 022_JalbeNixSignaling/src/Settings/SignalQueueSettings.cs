namespace JalbeNix.Signaling.Settings
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using ServiceRegistry;
    using ServiceRegistry.ServiceContracts;
    using TubeContracts.Configuration;

    /// <summary>
    /// The placement settings as distances in repeats, for the signal queue and its strategies.
    /// The values are worked out on every read, so they follow the settings at once.
    /// </summary>
    public class SignalQueueSettings : ISettings, ISignalQueueSettings
    {
        public SignalQueueSettings()
        {
            ServiceExtensions.Settings.Add(this);
        }

        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };

        public IEnumerable<SettingsType> Types => new[] { SettingsType.SignalQueue };

        private static IPlacementSettings Placement => ServiceExtensions.Settings<IPlacementSettings>(SettingsType.Placement);

        public int ImagesPerLane => Placement.ImagesPerLane;

        public double MillimetersToRepeats(double millimeters) => millimeters / Placement.RepeatHeight;

        public double LineHeightRepeats => MillimetersToRepeats(Placement.LineHeight);

        public double SignalLineToRepeat(long signalLine) => signalLine * LineHeightRepeats;

        public double StripeHeightRepeats => (double)Placement.SignalDurationLines / Math.Max(1, Placement.DefectSignalDuration_stripes) * LineHeightRepeats;

        public double DistanceToTargetRepeats => Placement.CameraToTarget_repeats;

        public double SignalDurationRepeats => Placement.SignalDurationLines * LineHeightRepeats;

        public double SlowDownDistanceRepeats => MillimetersToRepeats(Placement.SlowDownDistance_mm);

        /// <summary>The braking distance: the final stop has to come this far before the target.</summary>
        public double FinalStopDistanceRepeats => MillimetersToRepeats(Placement.DecelerationDistance_mm);

        public double RewinderSyncOffsetRepeats => Placement.QLinkRewinderSyncOffset;

        public double QLinkDefectOffsetRepeats => Placement.QLinkDefectOffsetRepeats;

        public double WasteOffsetRepeats => ServiceExtensions.Settings<IQLinkRewinderSettings>(SettingsType.QLinkRewinder)?.WorkflowToWasteOffset_Repeats ?? 0;

        public uint EnabledQLinkSignalLanes => (ServiceExtensions.Services[ServiceType.SnapshotLane] as ISnapshotLaneService)?.EnabledLanesMask ?? uint.MaxValue;
    }
}

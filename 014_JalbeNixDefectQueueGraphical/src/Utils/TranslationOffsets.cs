using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Hardware;

namespace JalbeNix.DefectQueue.Utils
{
    /// <summary>
    /// Where the camera, target and signal markers stand on the defect queue strip, measured from
    /// the strip's start. The strip begins VisibleWebRangeBeforeCamera before the camera; target
    /// and signal follow the camera at the placement distances.
    /// </summary>
    internal class TranslationOffsets
    {
        private readonly IPlacementSettings m_PlacementSettings = ServiceExtensions.Settings[SettingsType.Placement] as IPlacementSettings;
        private readonly IDefectQueueSettings m_DefectQueueSettings = ServiceExtensions.Settings[SettingsType.DefectQueue] as IDefectQueueSettings;
        private readonly IRollSettings m_RollSettings = ServiceExtensions.Settings[SettingsType.Roll] as IRollSettings;
        private readonly IHardwareSettings m_HardwareSettings = ServiceExtensions.Settings[SettingsType.Hardware] as IHardwareSettings;
        private readonly IIOControlSettings m_IOControlSettings = ServiceExtensions.Settings[SettingsType.IOControl] as IIOControlSettings;

        public Offset CameraPosition { get; } = new Offset();

        public Offset TargetPosition { get; } = new Offset();

        public Offset SignalPosition { get; } = new Offset();

        public void Reconfigure()
        {
            double cameraMM = m_DefectQueueSettings.VisibleWebRangeBeforeCamera;
            CameraPosition.Set(cameraMM, (long)System.Math.Round(cameraMM / m_HardwareSettings.StripeCameraResolutionMM),
                cameraMM / m_RollSettings.PhysicalRepeatHeight_mm, true);
            TargetPosition.Set(cameraMM + m_PlacementSettings.CameraToTarget, CameraPosition.Lines + m_PlacementSettings.CameraToTarget_lines,
                CameraPosition.Repeats + m_PlacementSettings.CameraToTarget_repeats, true);
            // The signal marker shows only where defect signals are put out in the current mode.
            SignalPosition.Set(cameraMM + m_PlacementSettings.CameraToDefect, CameraPosition.Lines + m_PlacementSettings.CameraToDefectLines,
                CameraPosition.Repeats + m_PlacementSettings.CameraToDefectRepeats, m_IOControlSettings.DefectControlForCurrentModeEnabled);
        }

        internal class Offset
        {
            public double MM { get; private set; }

            public long Lines { get; private set; }

            public double Repeats { get; private set; }

            public bool Visible { get; private set; }

            public void Set(double mm, long lines, double repeats, bool visible)
            {
                MM = mm;
                Lines = lines;
                Repeats = repeats;
                Visible = visible;
            }
        }
    }
}

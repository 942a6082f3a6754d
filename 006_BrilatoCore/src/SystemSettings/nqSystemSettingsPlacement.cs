/*
 * Holds output-signal settings for placement: the checkbox activation and all four enable flags
 * default to true.
 */
using TubeContracts.Enums;

namespace Brilato.Core.SystemSettings
{
    public class nqSystemSettingsPlacement
    {
        public bool ActivateCheckboxOutputSignals
        { get; set; } = true;
        public bool InspectionOutputSignalEnabled
        { get; set; } = true;
        public bool DistanceMonitoringOutputSignalEnabled
        { get; set; } = true;
        public bool QLinkWasteOutputSignalEnabled
        { get; set; } = true;
        public bool QLinkDefectOutputSignalEnabled
        { get; set; } = true;
        /// <summary>
        /// No initializer, so this takes the enum's default value.
        /// </summary>
        public DefectSignalOutputMethod DefectSignalOutputMethod
        { get; set; }
    }
}

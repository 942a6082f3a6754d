/*
 * Turns inspection defect-type flags into signal-type flags so that a defect can be reported as
 * signals.
 */
using TubeContracts.Inspection;

namespace TubeContracts.Enums
{
    public static class InspectionDefectTypeExtensions
    {
        public static SignalTypes ToSignalTypes(this InspectionDefectType me)
        {
            // Each tested defect flag that is set adds exactly one signal flag. Untested bits add
            // nothing. For example, VariableData|Measurement gives TyveekIdentification|Tolerance,
            // and None gives None.
            var result = SignalTypes.None;
            result |= (me & InspectionDefectType.VariableData) > 0 ? SignalTypes.TyveekIdentification : SignalTypes.None;
            result |= (me & InspectionDefectType.UnreadableCode) > 0 ? SignalTypes.A1LateralControl : SignalTypes.None;
            result |= (me & InspectionDefectType.ColorDeviation) > 0 ? SignalTypes.BaseColourDev : SignalTypes.None;
            result |= (me & InspectionDefectType.MissingDetection) > 0 ? SignalTypes.MissingColors : SignalTypes.None;
            result |= (me & InspectionDefectType.Measurement) > 0 ? SignalTypes.Tolerance : SignalTypes.None;

            result |= (me & InspectionDefectType.CylinderDetection) > 0 ? SignalTypes.HmaErrorCode : SignalTypes.None;

            return result;
        }
    }
}

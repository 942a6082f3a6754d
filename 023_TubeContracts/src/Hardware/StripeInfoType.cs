/*
 * Kinds of stripe events, each with a Description text; MachineStop and CameraEmergencyError alias
 * MachineWasStopped and Error, so they compare equal to them.
 */
using System.ComponentModel;

namespace TubeContracts.Hardware;

public enum StripeInfoType
{
    [Description("Camera acquisition paused")]
    CameraWasPaused,

    [Description("Machine stopped")]
    MachineWasStopped,

    [Description("Camera error")]
    Error,

    [Description("Unexepected camera timeout")]
    TimeOut,

    [Description("Missed camera trigger")]
    MissedTrigger,

    // Other names callers use.
    MachineStop = MachineWasStopped,
    CameraEmergencyError = Error,
}

/*
 * Groups traverse settings with the motor and stall parameter sets; LengthOfTraverse_mm and both
 * sets are read-only here.
 */
namespace TubeContracts.Hardware.StepperMotor.Parameters;

public interface nqIStepperMotorParameters
{
    double LengthOfTraverse_mm { get; }
    nqIMotorParameters MotorParameters { get; }
    int SafetyDistanceFromLimitsInSteps { get; set; }
    double TraverseResolution_mm { get; set; }
    short MaxPositionX { get; set; }
    nqIStallParameters StallParameters { get; }
}

/*
 * Traverse length and resolution in millimetres, a step safety margin and maximum X position, plus
 * the motor and stall parameter sets.
 */
namespace TubeHardware.StepperMotor.Parameters
{
    public interface nqIStepperMotorParameters
    {
        double LengthOfTraverse_mm { get; }

        nqIMotorParameters MotorParameters { get; }

        int SafetyDistanceFromLimitsInSteps { get; set; }

        double TraverseResolution_mm { get; set; }

        short MaxPositionX { get; set; }

        nqIStallParameters StallParameters { get; }
    }
}

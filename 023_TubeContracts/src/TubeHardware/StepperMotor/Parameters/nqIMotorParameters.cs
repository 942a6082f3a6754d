/*
 * Integer parameters as forward and reverse pairs for Ihold, Irun, Vmax, Vmin, Acc and AccShape.
 */
namespace TubeHardware.StepperMotor.Parameters
{
    public interface nqIMotorParameters
    {
        int Ihold_Forward { get; set; }
        int Ihold_Reverse { get; set; }

        int Irun_Forward { get; set; }
        int Irun_Reverse { get; set; }

        int Vmax_Forward { get; set; }
        int Vmax_Reverse { get; set; }

        int Vmin_Forward { get; set; }
        int Vmin_Reverse { get; set; }

        int Acc_Forward { get; set; }
        int Acc_Reverse { get; set; }

        int AccShape_Forward { get; set; }
        int AccShape_Reverse { get; set; }
    }
}

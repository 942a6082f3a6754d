/*
 * Integer forward and reverse pairs for AbsThr, DelThr and FS2StallEN, then the same Ihold, Irun,
 * Vmax, Vmin, Acc and AccShape pairs as nqIMotorParameters. Because it repeats those members
 * without inheriting that interface, a stall set can't be passed where nqIMotorParameters is
 * expected.
 */
namespace TubeHardware.StepperMotor.Parameters
{
    public interface nqIStallParameters
    {
        int AbsThr_Forward { get; set; }
        int AbsThr_Reverse { get; set; }

        int DelThr_Forward { get; set; }
        int DelThr_Reverse { get; set; }

        int FS2StallEN_Forward { get; set; }
        int FS2StallEN_Reverse { get; set; }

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

/*
 * Maps a four-lane defect mask onto four separate I2C outputs, one output per lane, and clears all
 * four on reset. The constructor is private, so instances come only from Instance. SwitchIO does
 * nothing because every lane is shown in one step.
 */
using TubeContracts.Hardware;
using TubeSystem;
using VisionInterface;

namespace Brilato.Core.SignalOutput
{
    public class DefectFound4LanesIOStrategy : ISignalOutputStrategy
    {

        public static ISignalOutputStrategy Instance => SingletonFactory<DefectFound4LanesIOStrategy>.Instance;
        private DefectFound4LanesIOStrategy() { }

        public bool ResetIO(bool doRefresh)
        {
            GD.Vision.I2cGeneric.ResetDefectIO();
            GD.Vision.I2cGeneric.ResetSlowDownIO();
            GD.Vision.I2cGeneric.ResetFinalStopIO();

            // The return matches the 6-lane strategy. It reports true when
            // ResetInspectionActiveIO returns true.
            if (GD.Vision.I2cGeneric.ResetInspectionActiveIO(doRefresh)) return true;
            return false;
        }

        /// <summary>
        /// Only sets the outputs for flagged lanes and never clears the others, so an output stays
        /// on until ResetIO. For example, lanes 0 and 3 flagged raise the defect and
        /// inspection-active outputs.
        /// </summary>
        public void SetIO(uint laneMask)
        {
            if (LaneMask.HasLaneDefect(laneMask, 0)) { GD.Vision.I2cGeneric.SetDefectIO(); }
            if (LaneMask.HasLaneDefect(laneMask, 1)) { GD.Vision.I2cGeneric.SetSlowDownIO(); }
            if (LaneMask.HasLaneDefect(laneMask, 2)) { GD.Vision.I2cGeneric.SetFinalStopIO(false, false); }
            if (LaneMask.HasLaneDefect(laneMask, 3)) { GD.Vision.I2cGeneric.SetInspectionActiveIO(); }
        }

        public void SwitchIO(uint laneMask)
        {
            //do nothing
        }
    }
}

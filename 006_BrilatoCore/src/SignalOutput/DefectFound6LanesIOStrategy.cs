/*
 * Shows six defect lanes on three I2C outputs in two halves. SetIO puts lanes 0 to 2 on the
 * defect, slow-down and final-stop outputs and raises inspection-active. SwitchIO puts lanes 3 to
 * 5 on the same outputs and drops inspection-active, so that output marks which half is showing.
 * ResetIO clears all four outputs.
 */
using TubeContracts.Hardware;
using TubeSystem;
using VisionInterface;

namespace Brilato.Core.SignalOutput
{
    public class DefectFound6LanesIOStrategy : ISignalOutputStrategy
    {

        public static ISignalOutputStrategy Instance => SingletonFactory<DefectFound6LanesIOStrategy>.Instance;
        private DefectFound6LanesIOStrategy() { }

        public bool ResetIO(bool doRefresh)
        {
            GD.Vision.I2cGeneric.ResetDefectIO();
            GD.Vision.I2cGeneric.ResetSlowDownIO();
            GD.Vision.I2cGeneric.ResetFinalStopIO();

            if (!GD.Vision.I2cGeneric.ResetInspectionActiveIO(doRefresh)) return false;
            return true;

        }

        public void SetIO(uint laneMask)
        {
            SetIO(laneMask, 0);
            GD.Vision.I2cGeneric.SetInspectionActiveIO();
        }

        public void SwitchIO(uint laneMask)
        {
            SetIO(laneMask, 3);
            GD.Vision.I2cGeneric.ResetInspectionActiveIO();
        }

        /// <summary>
        /// Sets or clears each of the three outputs, so nothing left over from the other half
        /// survives. With startLaneID 3, lanes 3, 4 and 5 drive the outputs in that order.
        /// </summary>
        protected void SetIO(uint laneMask, int startLaneID)
        {
            if (LaneMask.HasLaneDefect(laneMask, startLaneID++)) { GD.Vision.I2cGeneric.SetDefectIO(); } else { GD.Vision.I2cGeneric.ResetDefectIO(); }
            if (LaneMask.HasLaneDefect(laneMask, startLaneID++)) { GD.Vision.I2cGeneric.SetSlowDownIO(); } else { GD.Vision.I2cGeneric.ResetSlowDownIO(); }
            if (LaneMask.HasLaneDefect(laneMask, startLaneID)) { GD.Vision.I2cGeneric.SetFinalStopIO(false, false); } else { GD.Vision.I2cGeneric.ResetFinalStopIO(); }
        }
    }
}

/*
 * Drives a single defect output whatever the lane mask: SetIO raises it, ResetIO clears it and
 * returns the I2C call's result, and SwitchIO does nothing.
 */
using TubeContracts.Hardware;
using TubeSystem;
using VisionInterface;

namespace Brilato.Core.SignalOutput
{
    public class DefectFoundRegularIOStrategy : ISignalOutputStrategy
    {
        public static ISignalOutputStrategy Instance => SingletonFactory<DefectFoundRegularIOStrategy>.Instance;
        private DefectFoundRegularIOStrategy() { }

        public bool ResetIO(bool doRefresh) => GD.Vision.I2cGeneric.ResetDefectIO(doRefresh) ;

        public void SetIO(uint laneMask)=> GD.Vision.I2cGeneric.SetDefectIO();

        public void SwitchIO(uint laneMask)
        {
            //do nothing
        }
    }
}

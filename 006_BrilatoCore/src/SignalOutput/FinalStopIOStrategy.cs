/*
 * Drives the final-stop output alone and ignores the lane mask. SetIO raises it, ResetIO clears it
 * with the caller's refresh flag and returns that result, and SwitchIO does nothing.
 */
using TubeContracts.Hardware;
using TubeSystem;
using VisionInterface;

namespace Brilato.Core.SignalOutput
{
    public class FinalStopIOStrategy : ISignalOutputStrategy
    {

        public static ISignalOutputStrategy Instance => SingletonFactory<FinalStopIOStrategy>.Instance;
        private FinalStopIOStrategy() { }

        public bool ResetIO(bool doRefresh) => GD.Vision.I2cGeneric.ResetFinalStopIO(doRefresh);

        public void SetIO(uint laneMask) => GD.Vision.I2cGeneric.SetFinalStopIO(false, true);

        public void SwitchIO(uint laneMask)
        {
            //do nothing
        }
    }
}

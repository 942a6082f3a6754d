/*
 * Signal-output strategy that works the slow-down output through GD.Vision.I2cGeneric. Its private
 * constructor leaves the SingletonFactory instance as the way to obtain it.
 */
using TubeContracts.Hardware;

namespace Brilato.Core.SignalOutput
{
    public class SlowDownIOStrategy : ISignalOutputStrategy
    {
        public static ISignalOutputStrategy Instance
        {
            get
            {
                return SingletonFactory<SlowDownIOStrategy>.Instance;
            }
        }

        private SlowDownIOStrategy() { }

        public bool ResetIO(bool doRefresh)
        {
            // Passes doRefresh through and returns the I2C helper's result unchanged.
            return GD.Vision.I2cGeneric.ResetSlowDownIO(doRefresh);
        }

        public void SetIO(uint laneMask)
        {
            GD.Vision.I2cGeneric.SetSlowDownIO(false);
        }

        public void SwitchIO(uint laneMask)
        {
        }
    }
}

using NLog;
using TubeContracts.Hardware;

namespace TubeHardware
{
    /// <summary>
    /// Writes every change of the output pins to the log.
    /// </summary>
    public static class IOStatusLogger
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static void Log(IOPins pins)
        {
            log.Info("IO pins: {0}", pins);
        }
    }
}

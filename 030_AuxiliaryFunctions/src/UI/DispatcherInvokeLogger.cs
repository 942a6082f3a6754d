using System.Windows.Threading;
using NLog;

namespace AuxiliaryFunctions
{
    /// <summary>
    /// Logs each operation posted to a dispatcher and when it has run (command line /LogUIInvokes).
    /// </summary>
    public class DispatcherInvokeLogger
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly string m_Name;

        public DispatcherInvokeLogger(Dispatcher dispatcher, string name)
        {
            m_Name = name;
            dispatcher.Hooks.OperationPosted += (s, e) => log.Trace("{0}: posted {1} ({2})", m_Name, e.Operation.Priority, e.Operation.GetHashCode());
            dispatcher.Hooks.OperationCompleted += (s, e) => log.Trace("{0}: completed {1} ({2})", m_Name, e.Operation.Status, e.Operation.GetHashCode());
        }
    }
}

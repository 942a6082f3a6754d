using System;
using NLog;

namespace Brilato.Core
{
    /// <summary>
    /// Reports an exception that ended the work of one of the program's threads: it is logged and
    /// shown to the operator with the thread's name and sequence number.
    /// </summary>
    public static class nqExceptionHandler
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static void HandleExceptionWithID(string threadName, Exception ex, int threadId)
        {
            log.Error(ex, "Exception in thread {0} with sequency ID {1}.", threadName, threadId);
            nqMessageBox.Show($"{threadName} ({threadId}): {ex.Message}", nqMessageBox.nqMessageBoxButton.OK, true);
        }
    }
}

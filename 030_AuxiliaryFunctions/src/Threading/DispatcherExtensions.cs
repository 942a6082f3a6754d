using System;
using System.Windows.Threading;

namespace AuxiliaryFunctions
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Runs the work on the dispatcher and waits for it, as Dispatcher.Invoke(Action) (Send
        /// priority) does: at once on the dispatcher's own thread; from another thread BeginInvoke and a
        /// wait (Mono's Dispatcher has no Invoke(Action) and never returns from its other Invoke forms).
        /// A failure of the work is thrown to the caller, as Invoke throws it.
        /// </summary>
        public static void InvokeAndWait(this Dispatcher dispatcher, Action work)
        {
            if (dispatcher.CheckAccess())
            {
                work();
                return;
            }
            Exception failure = null;
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { try { work(); } catch (Exception e) { failure = e; } finally { done.Set(); } }));
                done.Wait();
            }
            if (failure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}

using System.Threading;

using AuxiliaryFunctions;


namespace TubeSystem
{
    /// <summary>
    /// Provides an implementation using threads that are going to be wrapped using the Application's
    /// Synchronization Context.
    /// </summary>
    public class nqThreadWithResult<T> : nqBaseThreadWithResult<T>
    {
        #region Constructor

        /// <summary>
        /// Make it protected so that it is not available to object outside this file. Only friend classes
        /// complements this class for initializing it. Converts the nqParametrizedThreadBodyWithResult into a ThreadStartWithResult
        /// by attaching it the UI context and an ID.
        /// </summary>
        protected internal nqThreadWithResult(nqThreadFactory aThreadFactory, SynchronizationContext aUI, int aUniqueSequencyID, nqParametrizedThreadBodyWithResult<T> aThreadBody, object threadParams, nqThreadStopWithResult<T> aThreadStop)
            : base(aUniqueSequencyID, aThreadFactory,
            () =>
            {
                // *** Attaches the UI synchronization context to this thread ***
                SynchronizationContext.SetSynchronizationContext(aUI);

                // The context is set on the worker thread first, so the body can post back to the
                // UI through SynchronizationContext.Current.
                return aThreadBody(aUniqueSequencyID, threadParams);
            },
            threadParams,
            (T result) =>
            {
                // *** Attaches the UI synchronization context to this thread ***
                SynchronizationContext.SetSynchronizationContext(aUI);

                // The stop handler gets the same sequence ID as the body, so the UI can match each
                // result to the thread that produced it.
                aThreadStop(aUniqueSequencyID, result);

                return;
            }
            )
        {

        }

        #endregion
    }
}

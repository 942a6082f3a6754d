using AuxiliaryFunctions;
using System.Threading;
using System.Windows.Forms;


namespace TubeSystem
{
    /// <summary>
    /// Class that extends BaseThread giving it the capability of returning a value when it finish,
    /// therefore creating back threads to be able to return values above the level of their objects.
    /// </summary>
    /// <typeparam name="T">The type to be returned by this thread.</typeparam>
    public abstract class nqBaseThreadWithResult<T> : nqBaseThread
    {
        #region Members

        /// <summary>
        /// Member variable where the result of a back thread is auxially stored when it comes to exit the method.
        /// </summary>
        private T _threadResult;

        #endregion

        #region Constructors

        /// <summary>
        /// Give a default base constructor for the class. It just allocates the bare minims for
        /// the class functionality.
        /// </summary>
        protected nqBaseThreadWithResult(int factoryUniqueSequencyID, nqThreadFactory threadFactory, ThreadStart threadBody, ThreadStart threadStop)
            : base(factoryUniqueSequencyID, threadFactory, threadBody, threadStop)
        {
        }

        /// <summary>
        /// Duplicate of the base constructor to pass thread params to the thread body
        /// </summary>
        protected nqBaseThreadWithResult(int factoryUniqueSequencyID, nqThreadFactory threadFactory, ThreadStart threadBody, object threadParams, ThreadStart threadStop)
            : base(factoryUniqueSequencyID, threadFactory, threadBody, threadParams, threadStop)
        {
        }

        /// <summary>
        /// Creates the stop thread and a method to assign the result of the body thread to member variable
        /// and to be used when creating the stop thread, creating a new convinient constructor.
        /// </summary>
        protected nqBaseThreadWithResult(int factoryUniqueSequencyID, nqThreadFactory threadFactory, ThreadStartWithResult<T> threadBody, object threadParams, ThreadStopWithResult<T> threadStop) :
            base(factoryUniqueSequencyID, threadFactory, null, threadParams, null)
        {
            // The body delegate stores its return value in a field so the stop delegate can hand
            // it on; this relies on the body finishing before the stop delegate runs.
            this._threadBody = delegate() { this._threadResult = threadBody(); };
            // The stop delegate reads the stored result, so it sees default(T) if the body never
            // ran or threw before assigning it.
            this._threadStop = delegate() { threadStop(this._threadResult); };
        }

        #endregion
    }
}

using System;


namespace TubeSystem.StateManager
{
    /// <summary>
    /// Base class for implementing the state management pattern
    /// </summary>
    public class StateManager<T, U> where T : class, new() where U : class, IState<U>
    {
        /// <summary>
        /// The empty default handler means the event can be raised without a null check.
        /// </summary>
        public event Action<U> StateChanged = a => { };

        /// <summary>
        /// Gets an instance of this manager
        /// </summary>
        public static T Instance
        {
            // Lazy creation without locking. Two threads calling this first at the same time could
            // each create an instance.
            get { return instance ?? (instance = new T()); }
        }
        private static T instance;

        /// <summary>
        /// Gets the current active state
        /// </summary>
        public U Current
        {
            get { return this.current; }
        }
        private U current;

        /// <summary>
        /// Gets the next 
        /// </summary>
        public U Next
        {
            get { return this.current.Next; }
        }
        
        /// <summary>
        /// Changes the current state into the next one
        /// </summary>
        /// <returns>True if the state has been changed, false otherwise</returns>
        public bool ChangeState()
        {
            // Current must be set, by Reset, before this is called, otherwise it throws a
            // NullReferenceException.
            var result = this.current.CanChange;
            
            if (result)
            {
                this.current = this.current.Next;
                this.StateChanged(this.current);
            }

            return result;
        }

        /// <summary>
        /// Sets the default state 
        /// </summary>
        protected void Reset(U state)
        {
            // StateChanged is raised only when the state really changes, so resetting to the
            // current state fires nothing.
            if (this.current != state)
            {
                this.current = state;
                this.StateChanged(this.current);
            }
        }
    }
}

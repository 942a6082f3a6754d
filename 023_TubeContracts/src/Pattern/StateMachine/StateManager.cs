using System;
using TubeContracts.Inspection;
using TubeSystem.StateManager;

namespace TubeContracts.Pattern.StateMachine
{
    /// <summary>
    /// The subscribers of a state change: with the new state alone, or with the new state and the
    /// roll ticket that was current when the state was left.
    /// </summary>
    public class StateChangedHandlers<T>
    {
        private event Action<T> Changed = s => { };
        private event Action<T, IRollTicketInfo> ChangedWithRoll = (s, r) => { };

        public static StateChangedHandlers<T> operator +(StateChangedHandlers<T> handlers, Action<T> handler) { handlers.Changed += handler; return handlers; }
        public static StateChangedHandlers<T> operator -(StateChangedHandlers<T> handlers, Action<T> handler) { handlers.Changed -= handler; return handlers; }
        public static StateChangedHandlers<T> operator +(StateChangedHandlers<T> handlers, Action<T, IRollTicketInfo> handler) { handlers.ChangedWithRoll += handler; return handlers; }
        public static StateChangedHandlers<T> operator -(StateChangedHandlers<T> handlers, Action<T, IRollTicketInfo> handler) { handlers.ChangedWithRoll -= handler; return handlers; }

        internal void Raise(T state, IRollTicketInfo prev)
        {
            Changed(state);
            ChangedWithRoll(state, prev);
        }
    }

    /// <summary>
    /// Base class of a state machine: a current state that moves on to its successor.
    /// </summary>
    public class StateManager<T> where T : class, IState<T>
    {
        private StateChangedHandlers<T> m_StateChanged = new StateChangedHandlers<T>();

        /// <summary>
        /// Raised after each change; takes handlers of the new state and of the new state with the roll left.
        /// </summary>
        public StateChangedHandlers<T> StateChanged
        {
            get => m_StateChanged;
            set { }
        }

        public T CurrentState { get; private set; }

        /// <summary>
        /// Moves to the next state if the current one may be left; prev is the roll ticket being left.
        /// </summary>
        public bool ChangeState(IRollTicketInfo prev = null)
        {
            if (!CurrentState.CanChange)
                return false;
            CurrentState = CurrentState.Next;
            m_StateChanged.Raise(CurrentState, prev);
            return true;
        }

        /// <summary>
        /// Sets the state; subscribers hear of it only when the state really changes.
        /// </summary>
        protected void Reset(T state)
        {
            if (CurrentState != state)
            {
                CurrentState = state;
                m_StateChanged.Raise(CurrentState, null);
            }
        }
    }
}

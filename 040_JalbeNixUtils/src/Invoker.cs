using System;

namespace JalbeNix.Utils
{
    /// <summary>
    /// Carries a handler between delegate types of the same signature: an Action converts to an
    /// Invoker and back, and As&lt;TDelegate&gt; hands out the same target and method as another
    /// delegate type (e.g. PropertyChangedEventHandler). Delegates made this way from the same
    /// handler compare equal, so they unsubscribe what they subscribed.
    /// </summary>
    public abstract class InvokerBase
    {
        protected InvokerBase(Delegate handler)
        {
            Handler = handler;
        }

        protected Delegate Handler { get; }

        public TDelegate As<TDelegate>() where TDelegate : Delegate
        {
            return (TDelegate)Delegate.CreateDelegate(typeof(TDelegate), Handler.Target, Handler.Method);
        }
    }

    public sealed class Invoker : InvokerBase
    {
        private Invoker(Action handler) : base(handler) { }

        public static explicit operator Invoker(Action handler) => new Invoker(handler);

        public static implicit operator Action(Invoker invoker) => invoker.As<Action>();
    }

    public sealed class Invoker<T> : InvokerBase
    {
        private Invoker(Action<T> handler) : base(handler) { }

        public static explicit operator Invoker<T>(Action<T> handler) => new Invoker<T>(handler);

        public static implicit operator Action<T>(Invoker<T> invoker) => invoker.As<Action<T>>();
    }

    public sealed class Invoker<T1, T2> : InvokerBase
    {
        private Invoker(Action<T1, T2> handler) : base(handler) { }

        public static explicit operator Invoker<T1, T2>(Action<T1, T2> handler) => new Invoker<T1, T2>(handler);

        public static implicit operator Action<T1, T2>(Invoker<T1, T2> invoker) => invoker.As<Action<T1, T2>>();
    }

    public sealed class Invoker<T1, T2, T3> : InvokerBase
    {
        private Invoker(Action<T1, T2, T3> handler) : base(handler) { }

        public static explicit operator Invoker<T1, T2, T3>(Action<T1, T2, T3> handler) => new Invoker<T1, T2, T3>(handler);

        public static implicit operator Action<T1, T2, T3>(Invoker<T1, T2, T3> invoker) => invoker.As<Action<T1, T2, T3>>();
    }
}

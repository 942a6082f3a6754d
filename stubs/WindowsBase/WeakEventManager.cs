// Stand-in for WPF's generic System.Windows.WeakEventManager<TEventSource, TEventArgs>, which Mono's
// WindowsBase does not have (the settings and views that subscribe through it fail to load there).
// Compiled into TubeScan.exe, so its callers bind to this copy ahead of the reference assembly's.
// Only AddHandler, the one member the code calls: the event is found by name, and the handler's
// target is held weakly; once it is collected, the next raise of the event takes the subscription off.
using System.Reflection;

namespace System.Windows
{
    public static class WeakEventManager<TEventSource, TEventArgs> where TEventArgs : EventArgs
    {
        public static void AddHandler(TEventSource source, string eventName, EventHandler<TEventArgs> handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            EventInfo eventInfo = typeof(TEventSource).GetEvent(eventName)
                ?? source?.GetType().GetEvent(eventName)
                ?? throw new ArgumentException("No event " + eventName + " on " + typeof(TEventSource), nameof(eventName));
            var forwarder = new Forwarder(source, eventInfo, handler);
            forwarder.Subscription = Delegate.CreateDelegate(eventInfo.EventHandlerType, forwarder, nameof(Forwarder.Invoke));
            eventInfo.AddEventHandler(source, forwarder.Subscription);
        }

        private sealed class Forwarder
        {
            private readonly object m_Source;
            private readonly EventInfo m_Event;
            private readonly WeakReference m_Target;
            private readonly MethodInfo m_Method;

            public Delegate Subscription;

            public Forwarder(object source, EventInfo eventInfo, EventHandler<TEventArgs> handler)
            {
                m_Source = source;
                m_Event = eventInfo;
                m_Target = handler.Target == null ? null : new WeakReference(handler.Target);
                m_Method = handler.Method;
            }

            public void Invoke(object sender, TEventArgs e)
            {
                object target = m_Target?.Target;
                if (m_Target != null && target == null)
                {
                    m_Event.RemoveEventHandler(m_Source, Subscription);
                    return;
                }
                m_Method.Invoke(target, new object[] { sender, e });
            }
        }
    }
}

/*
 * Base for objects that listen to one property-changed source and re-raise changes as
 * SubscriberChanged events carrying a property name. The constructor wires the abstract
 * ValueChanged handler to the source, and subclasses decide when to raise and must define
 * equality.
 */
using System;
using System.ComponentModel;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure.Observables;

namespace TubeScan.Settings.Logging
{
    abstract class Subscriber : ISubscriberChanged
    {
        /// <summary>
        /// Starting with an empty delegate means raising never meets null, even with no listeners.
        /// </summary>
        public event SubscriberChangedEventHandler SubscriberChanged = delegate { };
        protected abstract void ValueChanged(object sender, PropertyChangedEventArgs e);
        public abstract override bool Equals(object obj);

        public Subscriber(INotifyPropertyChanged notifyPropertyChanged)
        {
            notifyPropertyChanged.PropertyChanged += ValueChanged;
            NotifyingObject = notifyPropertyChanged;
        }
        protected void RaiseSubscriberChanged(object sender, SubscriberChangedEventArgs e)
        {
            SubscriberChanged(sender, e);
        }
        protected INotifyPropertyChanged NotifyingObject { get; private set; }
    }

    class SubscriberChangedEventArgs : EventArgs
    {
        public SubscriberChangedEventArgs(string propertyName) { PropertyName = propertyName; }
        public string PropertyName { get; private set; }
    }
}

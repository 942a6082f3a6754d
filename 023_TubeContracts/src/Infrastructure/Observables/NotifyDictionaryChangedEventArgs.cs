/*
 * Event data for a dictionary change: the action taken and, where given, the key and value
 * involved.
 */
using System;

namespace TubeContracts.Infrastructure.Observables
{
    public class NotifyDictionaryChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Key and value are optional and stay null when not passed.
        /// </summary>
        public NotifyDictionaryChangedEventArgs(NotifyDictionaryChangedAction action, object key = null, object value = null)
        {
            Action = action;
            Key = key;
            Value = value;
        }

        public NotifyDictionaryChangedAction Action { get; }
        public object Key { get; }
        public object Value { get; }
    }
}

using System;

namespace TubeContracts.Infrastructure.Observables
{
    public delegate void SubscriberChangedEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Something that watches an object and tells when a value in it changed.
    /// </summary>
    public interface ISubscriberChanged
    {
        event SubscriberChangedEventHandler SubscriberChanged;
    }

    /// <summary>
    /// A dictionary that raises DictionaryChanged when an entry is added, removed or changed.
    /// </summary>
    public interface IObservableDictionary : INotifyDictionaryChanged
    {
    }
}

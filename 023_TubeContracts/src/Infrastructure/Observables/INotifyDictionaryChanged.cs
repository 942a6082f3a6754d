/*
 * Dictionary change notification: the action enum lists Add, Remove, ValueChanged and Reset, and
 * DictionaryChanged hands sender and NotifyDictionaryChangedEventArgs to handlers.
 */
namespace TubeContracts.Infrastructure.Observables;

public enum NotifyDictionaryChangedAction
{
    Add,
    Remove,
    ValueChanged,
    Reset
}

public delegate void NotifyDictionaryChangedEventHandler(object sender,
                                                         NotifyDictionaryChangedEventArgs e);

public interface INotifyDictionaryChanged
{
    event NotifyDictionaryChangedEventHandler DictionaryChanged;
}

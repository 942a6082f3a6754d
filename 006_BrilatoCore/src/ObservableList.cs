/*
 * Wraps a list of strings in an observable collection that starts with that list's items.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Brilato.Core
{
    internal class ObservableList<T> : ObservableCollection<string>
    {
        public ObservableList(List<string> list) : base(list)
        {
        }
    }
}

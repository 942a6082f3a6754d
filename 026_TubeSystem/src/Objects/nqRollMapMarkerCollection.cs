using System.Collections.ObjectModel;

namespace TubeSystem.Objects
{
    /// <summary>
    /// Repeat positions marked on the roll map; the map draws a line across the web at each.
    /// </summary>
    public class nqRollMapMarkerCollection : ObservableCollection<double>
    {
    }
}

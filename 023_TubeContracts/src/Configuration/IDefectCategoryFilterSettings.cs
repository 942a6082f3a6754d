using System.ComponentModel;
using TubeContracts.Infrastructure.Observables.Collection;
using TubeContracts.Inspection;

namespace TubeContracts.Configuration
{
    /// <summary>
    /// The defect categories the roll map can filter by, in the order the operator chose.
    /// </summary>
    public interface IDefectCategoryFilterSettings : INotifyPropertyChanged
    {
        ObservableCollectionLogItemChange<IDefectCategoryFilterItem> AvailableFilter { get; set; }
    }
}

/*
 * Holds the available defect category filters and reports a change of filter to subscribers.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using TubeContracts.Inspection;

namespace JalbeNix.ServiceRegistry
{
    public interface IDefectCategoryFilterService
    {
        event Action<ObservableCollection<IDefectCategoryFilterItem>> FilterChanged;
        ObservableCollection<IDefectCategoryFilterItem> AvailableFilter { get; }

        /// <summary>
        /// The new filter arrives as any sequence, while FilterChanged hands subscribers an
        /// ObservableCollection.
        /// </summary>
        void SetNewFilter(IEnumerable<IDefectCategoryFilterItem> newFilter);
    }
}

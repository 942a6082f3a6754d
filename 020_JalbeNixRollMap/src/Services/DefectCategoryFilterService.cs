/*
 * Keeps the roll map's current list of defect category filters and tells listeners when it
 * changes. The constructor registers the instance with the service registry. The settings object
 * is read from the settings registry when the instance is created, and read again in Initialize.
 * If it is found, its filter items are copied into AvailableFilter and FilterChanged is raised.
 * SetNewFilter replaces the list in the same way.
 */
using JalbeNix.RollMap.Settings;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;

namespace JalbeNix.RollMap.Services
{
    public class DefectCategoryFilterService : IInitializableService, IDefectCategoryFilterService
    {
        public ServiceType ServiceType
        {
            get
            {
                return ServiceType.DefectCategoryFilter;
            }
        }

        public ObservableCollection<IDefectCategoryFilterItem> AvailableFilter
        {
            get;
            private set;
        } = new ObservableCollection<IDefectCategoryFilterItem>();

        /// <summary>
        /// The event starts with an empty handler, so it can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event Action<ObservableCollection<IDefectCategoryFilterItem>> FilterChanged = (ObservableCollection<IDefectCategoryFilterItem> b) => { };

        /// <summary>
        /// This is null if the settings are not registered yet when the service is created. In that
        /// case Initialized stays false until Initialize finds them.
        /// </summary>
        private DefectCategoryFilterSettings m_DefectCategoryFilterSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.DefectCategoryFilter] as DefectCategoryFilterSettings;

        public DefectCategoryFilterService()
        {
            JalbeNix.ServiceRegistry.ServiceExtensions.Register(this);
        }

        public bool Initialized
        {
            get { return m_DefectCategoryFilterSettings != null; }
        }

        public void Initialize()
        {
            // The settings are read again so that settings registered after construction are
            // picked up.
            m_DefectCategoryFilterSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.DefectCategoryFilter] as DefectCategoryFilterSettings;
            if (Initialized)
            {
                var filter = m_DefectCategoryFilterSettings.AvailableFilter;
                ChangeFilterCollection(filter);
            }
        }

        /// <summary>
        /// The list is cleared and refilled rather than replaced, so bindings to AvailableFilter
        /// keep the same collection instance. FilterChanged is raised once, after all items have
        /// been added.
        /// </summary>
        private void ChangeFilterCollection(IEnumerable<IDefectCategoryFilterItem> filter)
        {
            AvailableFilter.Clear();
            foreach (var filterItem in filter)
            {
                AvailableFilter.Add(filterItem);
            }
            FilterChanged(AvailableFilter);
        }

        public void SetNewFilter(IEnumerable<IDefectCategoryFilterItem> newFilter)
        {
            ChangeFilterCollection(newFilter);
        }
    }
}

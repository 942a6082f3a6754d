/*
 * Holds the stored defect category filter list: an ordered collection of filter items, one per
 * category. Initialize adds a default item for each category that the licenses allow. The static
 * constructor maps the item interface to a concrete class for XML reading. When built with
 * subscribe set to true, the instance watches the collection and each item in it. Changes to the
 * list, or to an item property other than IsSelected, are then raised as an AvailableFilter
 * property change. The license service is fetched at field initialization and again in Initialize,
 * and Initialized reports whether it was found.
 */
using Brilato.Licensing;
using JalbeNix.RollMap.Settings;
using JalbeNix.RollMap.UI.Settings.Filter;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using TubeContracts.Configuration;
using TubeContracts.Enums.Inspection;
using TubeContracts.Infrastructure;
using TubeContracts.Infrastructure.Observables.Collection;
using TubeContracts.Inspection;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace JalbeNix.RollMap.Settings
{
    [StoreIn(StoreIn.History)]
    public class DefectCategoryFilterSettings : NotifyPropertyChanged, IInitializableSettings, IDefectCategoryFilterSettings
    {
        static DefectCategoryFilterSettings()
        {
            // The interface-typed list needs a concrete class to create when items are read from
            // XML.
            CustomXmlDeserializer.AddTypeMapping<RollMap.UI.Settings.Filter.DefectCategoryFilterItem>(typeof (IDefectCategoryFilterItem));
        }

        /// <summary>
        /// This constructor does not hook CollectionChanged, so edits to this instance's list raise
        /// no AvailableFilter notification.
        /// </summary>
        public DefectCategoryFilterSettings()
        {
            m_DefectCategoryFilter = new ObservableCollectionLogItemChange<IDefectCategoryFilterItem>();
        }

        public DefectCategoryFilterSettings(bool subscribe)
        {
            m_DefectCategoryFilter = new ObservableCollectionLogItemChange<IDefectCategoryFilterItem>(subscribe);
            if (subscribe)
            {
                // The collection was just created, so it is empty. Every item added later gets its
                // PropertyChanged handler attached in OnAvailableFilterCollectionChanged.
                AvailableFilter.CollectionChanged += OnAvailableFilterCollectionChanged;
            }
        }

        public IEnumerable<SettingsType> Types
        {
            get { return new[] { SettingsType.DefectCategoryFilter }; }
        }

        [Description("The list of filter settings for each defect category")]
        public ObservableCollectionLogItemChange<IDefectCategoryFilterItem> AvailableFilter
        {
            get
            {
                return m_DefectCategoryFilter;
            }
            set
            {
                // The field is never reassigned here. The existing instance is passed to
                // AssignCollection together with the new value, so a subscription made in the
                // constructor stays on the instance the field holds.
                if(value != m_DefectCategoryFilter)
                {
                    this.AssignCollection(m_DefectCategoryFilter, value);
                    NotifyPropertyChange();
                }
            }
        }

        public bool Initialized
        {
            // Item seeding depends only on the license service having been found.
            get { return m_LicenseService != null; }
        }

        private void AddFilterItem(IDefectCategoryFilterItem item)
        {
            if (Initialized == false)
            {
                return;
            }
            // BlobDef is allowed if any one of the four AutoVis licenses is enabled.
            var inspectionAutoVisEnabled = m_LicenseService.IsLicenseFeatureEnabled(Licenses.InspectionAutoVisD)
                || m_LicenseService.IsLicenseFeatureEnabled(Licenses.InspectionAutoVisF)
                || m_LicenseService.IsLicenseFeatureEnabled(Licenses.InspectionAutoVisFj)
                || m_LicenseService.IsLicenseFeatureEnabled(Licenses.InspectionAutoVisH);

            // Because && binds tighter than ||, each category is paired with its own license
            // check. A null item is rejected, and so is any category already in the list. For
            // example, a list already holding Diameter ignores a second Diameter. Existing items
            // keep their order, and only missing categories are appended.
            if (item == null || item.DefectCategory == DefectCategory.BlobDef && inspectionAutoVisEnabled == false
                || item.DefectCategory == DefectCategory.PanelSplit && m_LicenseService.IsLicenseFeatureEnabled(Licenses.PanelSplit) == false
                || item.DefectCategory == DefectCategory.Documentation && m_LicenseService.IsLicenseFeatureEnabled(Licenses.Documentation) == false
                || item.DefectCategory == DefectCategory.Sheeting && m_LicenseService.IsLicenseFeatureEnabled(Licenses.Sheeting) == false
                || item.DefectCategory == DefectCategory.Diameter && m_LicenseService.IsLicenseFeatureEnabled(Licenses.DiameterMeasurment) == false
                || AvailableFilter.Any(p => p.DefectCategory == item.DefectCategory))
            {
                return;
            }
            AvailableFilter.Add(item);
        }

        public void Initialize()
        {
            // The service is fetched again because it may not have been registered when the field
            // initializer ran.
            m_LicenseService = ServiceRegistry.ServiceExtensions.Services[ServiceType.Licensing] as ILicenseService;
            if (Initialized)
            {
                // The order of these calls is the order in which missing categories are appended.
                // FiberOpticWire, CopperWire and Unknown need no license; only a duplicate blocks
                // them.
                AddFilterItem(new UI.Settings.Filter.DefectCategoryFilterItem(DefectCategory.FiberOpticWire));
                AddFilterItem(new UI.Settings.Filter.DefectCategoryFilterItem(DefectCategory.CopperWire));
                AddFilterItem(new UI.Settings.Filter.DefectCategoryFilterItem(DefectCategory.Unknown));
                AddFilterItem(new UI.Settings.Filter.DefectCategoryFilterItem(DefectCategory.BlobDef));
                AddFilterItem(new UI.Settings.Filter.DefectCategoryFilterItem(DefectCategory.PanelSplit));
                AddFilterItem(new UI.Settings.Filter.DefectCategoryFilterItem(DefectCategory.Documentation));
                AddFilterItem(new UI.Settings.Filter.DefectCategoryFilterItem(DefectCategory.Sheeting));
                AddFilterItem(new UI.Settings.Filter.DefectCategoryFilterItem(DefectCategory.Diameter));
            }
        }

        private void OnAvailableFilterCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Each added item is subscribed, and then one AvailableFilter notification is
                    // raised for the whole add.
                    foreach (var item in e.NewItems as IEnumerable)
                    {
                        var fitem = item as IDefectCategoryFilterItem;
                        if (fitem != null)
                        {
                            fitem.PropertyChanged += OnFilterItemChanged;
                        }
                    }
                    NotifyPropertyChange("AvailableFilter");
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Removed items are unsubscribed. This case raises no AvailableFilter
                    // notification.
                    foreach (var item in e.OldItems as IEnumerable)
                    {
                        var fitem = item as IDefectCategoryFilterItem;
                        if (fitem != null)
                        {
                            fitem.PropertyChanged -= OnFilterItemChanged;
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                // A move keeps the same items in the list, so subscriptions are left as they are.
                case NotifyCollectionChangedAction.Move:
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // A Reset event carries no old items, so their handlers cannot be detached.
                    // Clearing a subscribed collection therefore throws from inside this
                    // notification.
                    throw new NotSupportedException("Resetting the collection is not allowed! Each item has a subscription that must be removed first.");
                default:
                    break;
            }
        }

        private void OnFilterItemChanged(object sender, PropertyChangedEventArgs e)
        {
            // A selection change alone does not count as a settings change. Any other item
            // property does.
            if (e.PropertyName != "IsSelected")
            {
                NotifyPropertyChange("AvailableFilter");
            }
        }

        ObservableCollectionLogItemChange<IDefectCategoryFilterItem> m_DefectCategoryFilter;
        /// <summary>
        /// This is null if the licensing service is not registered when the instance is created.
        /// </summary>
        ILicenseService m_LicenseService = ServiceRegistry.ServiceExtensions.Services[ServiceType.Licensing] as ILicenseService;
    }
}

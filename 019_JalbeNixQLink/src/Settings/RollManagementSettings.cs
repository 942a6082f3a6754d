/*
 * Holds the roll-management view preferences (grouping, filtering, sealing, roll numbers, advanced
 * lane processing, context menu, waste-lane loading and the last chosen roll-ticket source) as
 * change-notifying properties stored with the shipping info. Initialize resolves the license
 * service and derives the QLinkOperationMode from it. Initialized reports whether that lookup
 * succeeded. The view-model members are fixed: no commands, never topmost, and no child windows to
 * hide.
 */
using Brilato.Licensing;
using JalbeNix.QLink.Services;
using JalbeNix.ServiceRegistry;
using JalbeNix.Serialization;
using JalbeNix.Serialization.Xml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Xml.Serialization;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.MVVM;
using TubeContracts.Pattern;
using TubeContracts.QLink;
using AuxiliaryFunctions;

namespace JalbeNix.QLink.Settings
{
    [StoreIn(StoreIn.ShippingInfo)]
    public class RollManagementSettings : NotifyPropertyChanged, IInitializableSettings, IRollManagementSettings
    {
        /// <summary>
        /// Close command delegate for IviewModelBase
        /// </summary>
        public event Action RequestClose = new Action(() => { });

        /// <summary>
        /// Sealing is allowed by default; the other flags start false.
        /// </summary>
        private bool m_canSeal = true;
        private bool m_filterEnabled;
        private bool m_groupingEnabled;
        private bool m_ShowRollNumber;
        private bool m_AdvancedLaneProcessing;
        /// <summary>
        /// Starts empty rather than null, so readers see no null before a source has been chosen.
        /// </summary>
        private String m_LastSelectedRollTicketSource = String.Empty;
        private bool m_ShowContextMenu;
        private bool m_AllowLoadingWasteLanes;

        ILicenseService m_LicenseService;

        /////// <summary>
        /////// Initializes a new instance of the RollManagementSettings class.
        /////// </summary>
        public RollManagementSettings()
        {
        }

        public bool Topmost
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// A fixed title, reachable only through IViewModelBase.
        /// </summary>
        string IViewModelBase.Title { get { return "Roll Management"; } }

        public bool Initialized
        {
            get
            {
                return m_LicenseService != null;
            }
        }

        /// <summary>
        /// Explicit implementation, reachable only through ISettings; it registers this class under
        /// RollManagement alone.
        /// </summary>
        IEnumerable<SettingsType> ISettings.Types
        {
            get
            {
                return new[]
                {
                    SettingsType.RollManagement
                };
            }
        }

        public void HideChildWindows() { }

        /// <summary>
        /// Each setter assigns the value and raises change notification only when the value
        /// actually differs.
        /// </summary>
        public bool GroupingEnabled
        {
            get
            {
                return m_groupingEnabled;
            }
            set
            {
                if (value != m_groupingEnabled)
                {
                    m_groupingEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool FilterEnabled
        {
            get
            {
                return m_filterEnabled;
            }
            set
            {
                if (value != m_filterEnabled)
                {
                    m_filterEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool CanSeal
        {
            get { return m_canSeal; }
            set
            {
                if (value != m_canSeal)
                {
                    m_canSeal = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Not serialized; it is recomputed by every Initialize call and keeps its default when no
        /// license service is found.
        /// </summary>
        [XmlIgnore]
        public QLinkOperationMode Mode { get; private set; }

        public bool ShowRollNumber
        {
            get
            {
                return m_ShowRollNumber;
            }
            set
            {
                if (value != m_ShowRollNumber)
                {
                    m_ShowRollNumber = value;
                    NotifyPropertyChange();
                }
            }
        }

        #region IViewModelBase Members

        public ICommand Ok
        {
            get { return null; }
        }

        public ICommand Cancel
        {
            get { return null; }
        }

        #endregion IViewModelBase Members

        /// <summary>
        /// Not guarded against repeat calls: each call looks up the license service again and
        /// recomputes Mode. The rewinder check comes first, so a rewinder license that also has
        /// DataPro still gives Rewinder. DataPro or DataProAndNetProduction gives QLink, and
        /// anything else gives Packaging.
        /// </summary>
        public void Initialize()
        {
            m_LicenseService = ServiceExtensions.Services[ServiceType.License] as ILicenseService;
            if (Initialized)
            {
                if (m_LicenseService.IsQLinkRewinder())
                {
                    Mode = QLinkOperationMode.Rewinder;
                    return;
                }
                if (!m_LicenseService.IsQLinkRewinder() && (
                    m_LicenseService.IsLicenseFeatureEnabled(Licenses.DataPro) ||
                    m_LicenseService.IsLicenseFeatureEnabled(Licenses.DataProAndNetProduction)))
                {
                    Mode = QLinkOperationMode.QLink;
                    return;
                }
                // Fallback for a resolved license with neither the rewinder nor a DataPro feature.
                Mode = QLinkOperationMode.Packaging;
            }
        }

        public bool AdvancedLaneProcessing
        {
            get { return m_AdvancedLaneProcessing; }
            set
            {
                if (value != m_AdvancedLaneProcessing)
                {
                    m_AdvancedLaneProcessing = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Remembers the chosen source by name between sessions; the change check uses ordinal
        /// string equality.
        /// </summary>
        public String LastSelectedRollTicketSource
        {
            get { return m_LastSelectedRollTicketSource; }
            set
            {
                if (value != m_LastSelectedRollTicketSource)
                {
                    m_LastSelectedRollTicketSource = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool ShowContextMenu
        {
            get { return m_ShowContextMenu; }
            set
            {
                if (value != m_ShowContextMenu)
                {
                    m_ShowContextMenu = value;
                    NotifyPropertyChange();
                }
            }
        }
        /// <summary>
        /// Persisted like the other flags, since it carries no XmlIgnore.
        /// </summary>
        public bool AllowLoadingWasteLanes
        {
            get { return m_AllowLoadingWasteLanes; }
            set
            {
                if (value != m_AllowLoadingWasteLanes)
                {
                    m_AllowLoadingWasteLanes = value;
                    NotifyPropertyChange();
                }
            }
        }
    }
}

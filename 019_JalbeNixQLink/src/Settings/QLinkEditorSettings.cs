/*
 * Holds the QLink editor's persisted preferences (window bounds, refresh and autosave intervals,
 * settings code, source list) and exposes them as a view model that raises PropertyChanged
 * whenever a value actually changes. Initialize resolves the roll-ticket source service, the
 * license service and the user IO settings from the registry, so it must run before AssignAs or
 * CurrentLanguage are of use. When the instance is built with subscribe set, Initialize also
 * mirrors the source service's Added and Removed events into RollTicketSourceInfos and relays
 * language changes from the user IO settings. AssignAs copies a loaded instance into this one
 * through the setters and moves the legacy Language field into the user IO settings.
 */
using Brilato.Licensing;
using JalbeNix.QLink.Services;
using JalbeNix.ServiceRegistry;
using JalbeNix.Serialization.Xml;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.IO;
using TubeContracts.MVVM;
using TubeContracts.QLink;
using TubeResources;
using TubeSystem.Workflow;
using AuxiliaryFunctions;

namespace JalbeNix.QLink.Settings
{
    [StoreIn(StoreIn.ShippingInfo)]
    [SaveAs("QLinkEditorSettings.xml")]
    public class QLinkEditorSettings : IInitializableSettings, IQLinkEditorSettings, IViewModelBase, IHideChildWindows, ICustomDeserializable, IAssignableSetting
    {
        /// <summary>
        /// Starts with an empty handler so that NotifyPropertyChange can invoke it without a null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = new PropertyChangedEventHandler((d, e) => { });

        /// <summary>
        /// Close command delegate for IviewModelBase
        /// </summary>
        public event Action RequestClose = new Action(() => { });

        /// <summary>
        /// Kept in step with the source service by the Added and Removed handlers when subscribed;
        /// AssignAs rebuilds it by going through that service.
        /// </summary>
        public List<IRollTicketSourceInfo> RollTicketSourceInfos { get; set; } = new List<IRollTicketSourceInfo>();

        private Rect m_EditorWindowBounds;
        private Rect m_DefectImageWindowBounds;
        private bool m_showTabIfHidden;
        private bool m_startInvisible;
        private bool m_ShowFileSize;
        /// <summary>
        /// This default matches the DefaultValue attribute on SettingsCode, so XmlSerializer leaves
        /// an unchanged code out of the file.
        /// </summary>
        private string m_SettingsCode = "N27T";
        private int m_autoUpdateInterval_ms = 500;

        private int m_AutoSaveInverval_Minutes = 5;
        private bool m_AutoSwitchToNextOnlineRoll;

        private IQLinkRollTicketSourceService m_sourceService;
        private ILicenseService m_licenseService;
        private IDefectViewEnhancementSettings m_DefectViewEnhancementSettings;
        private IUserIOSettings m_UserIOSettings;
        /// <summary>
        /// Fixed at construction; Initialize reads it to decide whether to attach event handlers
        /// and create the sources view model.
        /// </summary>
        private readonly Boolean m_Subscribe;

        /// <summary>
        /// Registered under two settings keys, so the same instance answers for both the QLink
        /// editor and the defect image view.
        /// </summary>
        public IEnumerable<SettingsType> Types
        {
            get
            {
                return new[]
                {
                    SettingsType.QLinkEditor,
                    SettingsType.DefectImageView
                };
            }
        }

        public bool Topmost
        {
            get
            {
                return false;
            }
        }

        string IViewModelBase.Title
        {
            get { return WorkflowEditorModeExtensions.GetGUIName(ViewerMode); }
        }

        public QLinkOperationMode Mode
        {
            get { return QLinkOperationMode.QLink; }
        }

        /// <summary>
        /// Not serialized; it is created only by a subscribing Initialize and otherwise stays null.
        /// </summary>
        [XmlIgnore]
        public RollTicketSourcesViewModel RollTicketSourcesVM { get; private set; }

        public int AutoUpdateInterval_ms
        {
            get { return m_autoUpdateInterval_ms; }
            set
            {
                // Setters only assign and notify on a real change, so assigning the same value
                // again raises no PropertyChanged.
                if (value != m_autoUpdateInterval_ms)
                {
                    m_autoUpdateInterval_ms = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool ShowTabIfHidden
        {
            get { return m_showTabIfHidden; }
            set
            {
                if (value != m_showTabIfHidden)
                {
                    m_showTabIfHidden = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Runtime-only: excluded from XML and not copied by AssignAs.
        /// </summary>
        [XmlIgnore]
        public bool StartInvisible
        {
            get { return m_startInvisible; }
            set
            {
                if (value != m_startInvisible)
                {
                    m_startInvisible = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Derived from license features, checked in this order. No license service gives QLink.
        /// DataPro or DataProAndNetProduction gives Pro. Any of the three QLink edit/review
        /// features gives QLinkPro. Anything else gives QLink. A license with both DataPro and
        /// QLinkEdit therefore yields Pro.
        /// </summary>
        public WorkflowEditorMode ViewerMode
        {
            get
            {
                if (m_licenseService == null) return WorkflowEditorMode.QLink;
                if (m_licenseService.IsLicenseFeatureEnabled(Licenses.DataPro) ||
                    m_licenseService.IsLicenseFeatureEnabled(Licenses.DataProAndNetProduction))
                {
                    return WorkflowEditorMode.Pro;
                }
                if (m_licenseService.IsLicenseFeatureEnabled(Licenses.QLinkEdit) ||
                    m_licenseService.IsLicenseFeatureEnabled(Licenses.QLinkReview) ||
                    m_licenseService.IsLicenseFeatureEnabled(Licenses.QLinkREVIEWandEDIT))
                {
                    return WorkflowEditorMode.QLinkPro;
                }
                return WorkflowEditorMode.QLink;
            }
        }

        public Rect EditorWindowBounds
        {
            get
            {
                return m_EditorWindowBounds;
            }
            set
            {
                if (m_EditorWindowBounds != value)
                {
                   m_EditorWindowBounds = value;
                    NotifyPropertyChange();
                }
            }
        }

        public Rect DefectImageWindowBounds
        {
            get
            {
                return m_DefectImageWindowBounds;
            }
            set
            {
                if (m_DefectImageWindowBounds != value)
                {
                    m_DefectImageWindowBounds = value;
                    NotifyPropertyChange();
                }
            }
        }

        [DefaultValue("N27T")]
        public String SettingsCode
        {
            get { return m_SettingsCode; }
            set
            {
                if (m_SettingsCode != value)
                {
                    m_SettingsCode = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool ShowFileSize
        {
            get { return m_ShowFileSize; }
            set
            {
                if (m_ShowFileSize != value)
                {
                    m_ShowFileSize = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Has no setter, so XmlSerializer neither writes it nor lets a loaded file change it.
        /// </summary>
        public String QlinkEditorVersion
        {
            get
            {
                return nqTubeScanVersion.TubeScanVersion;
            }
        }

        public bool AutoSwitchToNextOnlineRoll
        {
            get
            {
                return m_AutoSwitchToNextOnlineRoll;
            }
            set
            {
                if (value != m_AutoSwitchToNextOnlineRoll)
                {
                    m_AutoSwitchToNextOnlineRoll = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// The parameterless constructor, as XML deserialization needs, passes false, so such an
        /// instance never subscribes to service events in Initialize.
        /// </summary>
        public QLinkEditorSettings() : this(false)
        {
        }

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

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
        /// True when AutoSaveInverval_Minutes is above zero. Setting true writes 5 and setting
        /// false writes Int32.MinValue, both through the interval setter. Observers therefore get a
        /// notification for the interval first and then one for AutoSave. The property is not
        /// serialized because the interval carries the state.
        /// </summary>
        [XmlIgnore]
        public Boolean AutoSave
        {
            get { return m_AutoSaveInverval_Minutes > 0; }
            set
            {
                if (value != AutoSave)
                {
                    AutoSaveInverval_Minutes = value ? 5 : Int32.MinValue;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Zero or any negative value turns autosave off; for example, 0 makes AutoSave false.
        /// </summary>
        public int AutoSaveInverval_Minutes
        {
            get { return m_AutoSaveInverval_Minutes; }
            set
            {
                if (value != m_AutoSaveInverval_Minutes)
                {
                    m_AutoSaveInverval_Minutes = value;
                    NotifyPropertyChange();
                }
            }
        }

        public QLinkEditorSettings(bool subscribe)
        {
            m_Subscribe = subscribe;
        }

        public Boolean IsDeserializing { get; set; }

        /// <summary>
        /// Delegates to the sources view model, which exists only after a subscribing Initialize.
        /// </summary>
        public void HideChildWindows()
        {
            RollTicketSourcesVM.HideChildWindows();
        }

        /// <summary>
        /// Handlers that mirror the source service into RollTicketSourceInfos; they are attached
        /// only by a subscribing Initialize.
        /// </summary>
        private void SourceService_Removed(IRollTicketSourceInfo source)
        {
            RollTicketSourceInfos.Remove(source);
        }

        private void SourceService_Added(IRollTicketSourceInfo source)
        {
            RollTicketSourceInfos.Add(source);
        }

        /// <summary>
        /// Acts only for StoreIn.ShippingInfo; any other store is ignored entirely, including the
        /// obsolete-setting migration.
        /// </summary>
        public void AssignAs(Object src, StoreIn storeIn)
        {
            if (storeIn == StoreIn.ShippingInfo)
            {
                var assigned = src as QLinkEditorSettings;
                if (assigned != null)
                {
                    // Goes through the property setters so that each changed value raises
                    // PropertyChanged. StartInvisible is not copied.
                    AutoUpdateInterval_ms = assigned.AutoUpdateInterval_ms;
                    ShowFileSize = assigned.ShowFileSize;
                    ShowTabIfHidden = assigned.ShowTabIfHidden;
                    EditorWindowBounds = assigned.EditorWindowBounds;
                    DefectImageWindowBounds = assigned.DefectImageWindowBounds;
                    SettingsCode = assigned.SettingsCode;
                    AutoSaveInverval_Minutes = assigned.AutoSaveInverval_Minutes;
                    AutoSwitchToNextOnlineRoll = assigned.AutoSwitchToNextOnlineRoll;
                    
                    // Snapshot taken with ToArray because removing through the service can fire
                    // Removed, whose handler edits RollTicketSourceInfos while it would still be
                    // enumerated.
                    foreach (var s in RollTicketSourceInfos.ToArray())
                    {
                        m_sourceService.Remove(s);
                    }
                    // When subscribed, each source reaches RollTicketSourceInfos through the Added
                    // handler rather than being added directly.
                    foreach (var s in assigned.RollTicketSourceInfos)
                    {
                        m_sourceService.Add(s);
                    }
                }

                // Also runs when src is not a QLinkEditorSettings, in which case it does nothing.
                HandleObsoleteSettings(src);
            }
        }

        /// <summary>
        /// In plain QLink mode, which includes the case where no license service was resolved, the
        /// system ID from the serial number service is returned. Any other mode returns the license
        /// service's ID.
        /// </summary>
        public string LicenseID
        {
            get
            {
                var licenseService = ServiceExtensions.Services[ServiceType.License] as ILicenseService;
                if (ViewerMode == WorkflowEditorMode.QLink)
                {
                    var serial = ServiceExtensions.Services[ServiceType.SerialNumber] as ISerialNumberService;
                    return serial.SystemID;                    
                }
                return licenseService.LicenseID;
            }
        }

        /// <summary>
        /// Not stored here: reads and writes go straight to the user IO settings, so Initialize
        /// must have resolved them first.
        /// </summary>
        [XmlIgnore]
        public Language CurrentLanguage
        {
            get { return m_UserIOSettings.CurrentLanguage; }
            set { m_UserIOSettings.CurrentLanguage = value; }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass no argument.
        /// </summary>
        private void NotifyPropertyChange([CallerMemberName] String propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// True only when all three core dependencies were resolved; the defect view enhancement
        /// settings are not part of the check.
        /// </summary>
        public Boolean Initialized
        {
            get
            {
                return m_sourceService != null &&
                       m_licenseService != null &&
                       m_UserIOSettings != null;
            }
        }

        /// <summary>
        /// Returns at once when already initialized; if any dependency was missing, a later call
        /// repeats all the lookups.
        /// </summary>
        public void Initialize()
        {
            if (Initialized) return;
            // Direct cast: an object of another type registered here throws InvalidCastException,
            // whereas the as-casts below leave null.
            m_sourceService = (IQLinkRollTicketSourceService)ServiceExtensions.Services[ServiceType.QLinkSourceService];
            m_licenseService = ServiceExtensions.Services[ServiceType.License] as ILicenseService;
            m_DefectViewEnhancementSettings = ServiceExtensions.Settings[SettingsType.DefectViewEnhancement] as IDefectViewEnhancementSettings;
            m_UserIOSettings = ServiceExtensions.Settings[SettingsType.UserIO] as IUserIOSettings;

            // Handlers and the view model are set up only when every dependency resolved and the
            // instance was built with subscribe. A non-subscribing instance, such as one created
            // by the parameterless constructor, stays passive.
            if (Initialized && m_Subscribe)
            {
                m_sourceService.Added += SourceService_Added;
                m_sourceService.Removed += SourceService_Removed;

                m_UserIOSettings.PropertyChanged += OnUserIOSettingsChanged;

                RollTicketSourcesVM = new RollTicketSourcesViewModel();
            }
        }

        /// <summary>
        /// Forwards only CurrentLanguage changes, re-raised under this class's own CurrentLanguage
        /// name.
        /// </summary>
        private void OnUserIOSettingsChanged(Object sender, PropertyChangedEventArgs e)
        {
            ////Rely on this property changed handler because we have the same formatted property
            ///in difference settings classes and can't distinguish.
            if (e.PropertyName == nameof(TubeContracts.Configuration.IUserIOSettings.CurrentLanguage))
            {
                NotifyPropertyChange(nameof(CurrentLanguage));
            }
        }

        /// <summary>
        /// Legacy field read from older files; HandleObsoleteSettings moves its value into the user
        /// IO settings.
        /// </summary>
        [Obsolete("Moved to UserIOSettings.")]
        [DefaultValue(null)]
        public Language? Language;

        /// <summary>
        /// For example, a loaded instance whose Language holds a value writes that value to the
        /// user IO CurrentLanguage and sets this instance's Language to null. A null Language
        /// leaves the user IO language unchanged.
        /// </summary>
        private void HandleObsoleteSettings(Object src)
        {
            var qlinkEditorSettings = src as QLinkEditorSettings;
            if (qlinkEditorSettings != null && qlinkEditorSettings.Language.HasValue)
            {
                m_UserIOSettings.CurrentLanguage = qlinkEditorSettings.Language.Value;
                Language = null;
            }
        }
    }
}

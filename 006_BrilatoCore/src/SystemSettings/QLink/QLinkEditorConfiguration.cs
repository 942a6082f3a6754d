/*
 * Holds the editor's persisted user options and mirrors the roll ticket sources known to the input
 * service in the service registry. Every settable property stores into a backing field and raises
 * PropertyChanged through NotifyPropertyChange only when the new value differs from the old one.
 * Assign copies another instance's values through those setters. It then replaces the registered
 * sources through the input service. When the instance was built with subscribe true, the
 * service's Added and Removed events keep RollTicketSourceInfos in step with those calls.
 * ViewerMode, LicenseID and ToString are never stored; they are derived from the license service
 * on each read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.Serialization;
using NLog;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeSystem;
using TubeSystem.Workflow;

namespace Brilato.Core.SystemSettings.QLink
{
    /// <summary>
    /// Contains user settings which change the behavior of the qlinkeditor.
    /// </summary>
    [StoreIn(StoreIn.LocalDirectory)]
    [SaveAs("QLinkEditorSettings.xml")]
    public class QLinkEditorConfiguration : ISettings, IQLinkEditorConfiguration, IDefectImageViewControllerConfig, IRollManagementSettings, INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// Window placements are kept as WPF Rect values; the setters compare them with Rect
        /// equality, so only a change in position or size raises PropertyChanged.
        /// </summary>
        private Rect m_EditorWindowBounds;
        private Rect m_SettingsWindowBounds;
        private Rect m_DefectImageWindowBounds;
        /// <summary>
        /// This is the value SettingsCode returns until a setter or Assign replaces it.
        /// </summary>
        private string m_SettingsCode = "N27T";
        private Language m_Language = Language.DE;
        /// <summary>
        /// Defaults are AutoUpdate on with 500 ms between updates, and AutoSave off with a stored
        /// interval of 5 minutes.
        /// </summary>
        private int m_autoUpdateInterval_ms = 500;
        private bool m_autoSave = false;
        private int m_autoSaveInterval_min = 5;
        private bool m_filterEnabled = false;
        private bool m_groupingEnabled = false;
        private bool m_showDefectImageWindow = true;
        private bool m_showTabIfHidden = false;
        private bool m_canSeal = true;
        private bool m_startInvisible = false;
        private bool m_autoUpdate = true;
        private bool m_ShowNextOnlineRoll = false;

        #endregion

        #region Constructors

        /// <summary>
        /// This instance does not listen to the input service, so its RollTicketSourceInfos changes
        /// only when code edits the list or assigns a new one.
        /// </summary>
        public QLinkEditorConfiguration()
            : this(false)
        {
        }

        /// <summary>
        /// With subscribe true, handlers are attached to the input service resolved at this moment.
        /// They add and remove the same objects in RollTicketSourceInfos, which lets Assign rebuild
        /// the list indirectly through SourceService.Add and Remove.
        /// </summary>
        public QLinkEditorConfiguration(bool subscribe)
        {
            if (subscribe)
            {
                SourceService.Added += SourceService_Added;
                SourceService.Removed += SourceService_Removed;
            }
        }

        /// <summary>
        /// List.Remove drops only the first matching entry and does nothing if the source is
        /// absent.
        /// </summary>
        private void SourceService_Removed(IRollTicketSourceInfo source)
        {
            RollTicketSourceInfos.Remove(source);
        }

        /// <summary>
        /// The source is appended without a duplicate check, so a source reported twice appears
        /// twice in the list.
        /// </summary>
        private void SourceService_Added(IRollTicketSourceInfo source)
        {
            RollTicketSourceInfos.Add(source);
        }



        #endregion
        #region Properties

        /// <summary>
        /// Types and Type both return a freshly built one-element array holding
        /// SettingsType.QLinkEditor on every read.
        /// </summary>
        public System.Collections.Generic.IEnumerable<SettingsType> Types => Type;
        public SettingsType[] Type { get { return new[] { SettingsType.QLinkEditor }; } }

        public Settingsgroup Settingsgroup { get { return Settingsgroup.System; } }

        /// <inheritdoc/>
        public string Name { get { return "QLinkEditorSettings"; } }

        /// <summary>
        /// Gets/sets whether the QLink should save after by setting the state of a roll.
        /// </summary>
        public bool AutoSave
        {
            get
            {
                return m_autoSave;
            }
            set
            {
                if (value != m_autoSave)
                {
                    m_autoSave = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Gets/sets the autosave interval in minutes.
        /// </summary>
        public int AutoSaveInterval_min
        {
            get
            {
                return m_autoSaveInterval_min;
            }
            set
            {
                if (value != m_autoSaveInterval_min)
                {
                    m_autoSaveInterval_min = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Gets/sets whether the QLink should automatically update after a defect was found.
        /// </summary>
        public bool AutoUpdate
        {
            get
            {
                return m_autoUpdate;
            }
            set
            {
                if (value != m_autoUpdate)
                {
                    m_autoUpdate = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Gets/sets the interval between two updates of the roll in milliseconds.
        /// </summary>
        public int AutoUpdateInterval_ms
        {
            get
            {
                return m_autoUpdateInterval_ms;
            }
            set
            {
                if (value != m_autoUpdateInterval_ms)
                {
                    m_autoUpdateInterval_ms = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool ShowTabIfHidden
        {
            get
            {
                return m_showTabIfHidden;
            }
            set
            {
                if (value != m_showTabIfHidden)
                {
                    m_showTabIfHidden = value;
                    NotifyPropertyChange();
                }
            }
        }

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
        /// XmlIgnore keeps this flag out of the XML form, and Assign does not copy it, so it stays
        /// false unless it is set on this instance at runtime.
        /// </summary>
        [XmlIgnore]
        public bool StartInvisible
        {
            get
            {
                return m_startInvisible;
            }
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
        /// The mode is computed from the license service on every read and never stored; having no
        /// setter, it is not copied by Assign.
        /// </summary>
        public WorkflowEditorMode ViewerMode
        {
            get
            {
                var licenseService = ServiceExtensions.Services[ServiceType.License] as ILicenseService;

                // The as cast yields null for a missing or differently typed license service, and
                // that case falls back to None instead of throwing.
                if (licenseService == null)
                    return WorkflowEditorMode.None;

                // Checks run from strongest to weakest. For example, OrderEditor plus
                // InspectionEditor yields Full, OrderEditor alone yields OnlyRollEditor, and none
                // of the listed features yields None.
                if (licenseService.IsLicenseFeatureEnabled(Licenses.WorkflowVerificationModule) ||
                    licenseService.IsLicenseFeatureEnabled(Licenses.InspectionEditor))
                    return WorkflowEditorMode.Full;


                if (licenseService.IsLicenseFeatureEnabled(Licenses.OrderEditor) ||
                    licenseService.IsLicenseFeatureEnabled(Licenses.WorkflowEditor) ||
                    licenseService.IsLicenseFeatureEnabled(Licenses.ManualInspection))
                    return WorkflowEditorMode.OnlyRollEditor;

                return WorkflowEditorMode.None;
            }
        }

        public bool ShowDefectImageWindow
        {
            get { return m_showDefectImageWindow; }
            set { if (value != m_showDefectImageWindow) { m_showDefectImageWindow = value; NotifyPropertyChange(); } }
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

        public Rect SettingsWindowBounds
        {
            get
            {
                return m_SettingsWindowBounds;
            }
            set
            {
                if (m_SettingsWindowBounds != value)
                {
                    m_SettingsWindowBounds = value;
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

        public string SettingsCode
        {
            get
            {
                return m_SettingsCode;
            }
            set
            {
                if (m_SettingsCode != value)
                {
                    m_SettingsCode = value;
                    NotifyPropertyChange();
                }
            }
        }


        public Language Language
        {
            get
            {
                return m_Language;
            }
            set
            {
                if (m_Language != value)
                {
                    m_Language = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

        /// <summary>
        /// While subscribed, this list mirrors the input service's sources. The public setter can
        /// replace the list, after which the event handlers work on the new list.
        /// </summary>
        public List<IRollTicketSourceInfo> RollTicketSourceInfos { get; set; } = new List<IRollTicketSourceInfo>();

        /// <summary>
        /// The service is resolved from the registry on each access; the direct cast throws if the
        /// registered input service does not implement IRollTicketSourceInfoService.
        /// </summary>
        private IRollTicketSourceInfoService SourceService => (IRollTicketSourceInfoService)ServiceExtensions.Services[ServiceType.Input];

        public bool ShowNextOnlineRoll
        {
            get
            {
                return m_ShowNextOnlineRoll;
            }
            set
            {
                if (value != m_ShowNextOnlineRoll)
                {
                    m_ShowNextOnlineRoll = value;
                    NotifyPropertyChange();
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Values are copied only when src is a QLinkEditorConfiguration; null or any other object
        /// is ignored. Because each setter compares first, PropertyChanged fires only for values
        /// that actually differ.
        /// </summary>
        public void Assign(object src)
        {
            var qlinksettings = src as QLinkEditorConfiguration;
            if (qlinksettings != null)
            {
                this.AutoSave = qlinksettings.AutoSave;
                this.AutoSaveInterval_min = qlinksettings.AutoSaveInterval_min;
                this.AutoUpdate = qlinksettings.AutoUpdate;
                this.AutoUpdateInterval_ms = qlinksettings.AutoUpdateInterval_ms;
                this.ShowTabIfHidden = qlinksettings.ShowTabIfHidden;
                this.ShowDefectImageWindow = qlinksettings.ShowDefectImageWindow;
                this.GroupingEnabled = qlinksettings.GroupingEnabled;
                this.FilterEnabled = qlinksettings.FilterEnabled;
                this.EditorWindowBounds = qlinksettings.EditorWindowBounds;
                this.SettingsWindowBounds = qlinksettings.SettingsWindowBounds;
                this.DefectImageWindowBounds = qlinksettings.DefectImageWindowBounds;
                this.SettingsCode = qlinksettings.SettingsCode;
                this.Language = qlinksettings.Language;
                this.CanSeal = qlinksettings.CanSeal;
                this.ShowNextOnlineRoll = qlinksettings.ShowNextOnlineRoll;

                // ToArray takes a snapshot first. With subscription active, each Remove triggers
                // SourceService_Removed, which edits RollTicketSourceInfos while the loop would
                // otherwise still be enumerating it and throw.
                foreach (var info in RollTicketSourceInfos.ToArray())
                {
                    this.SourceService.Remove(info);
                }

                // The sources go through the service rather than straight into the list, so the
                // list fills via SourceService_Added only when this instance is subscribed.
                foreach (var info in qlinksettings.RollTicketSourceInfos)
                {
                    this.SourceService.Add(info);
                }

                // If the source list is still empty and WorkflowVerificationModule is licensed,
                // one local order source pointing at nqDirectory.PathOrders is added. The count
                // reflects the service calls above only when this instance was built with
                // subscribe true.
                var licenseService = ServiceExtensions.Services[ServiceType.License] as ILicenseService;
                if (RollTicketSourceInfos.Count == 0 && licenseService != null && licenseService.IsLicenseFeatureEnabled(Licenses.WorkflowVerificationModule))
                {
                    log.Info($"Automatically added RollTicketSource 'Local Press'.");
                    SourceService.Add(new RollTicketSourceInfo("Local Press", nqDirectory.PathOrders, SourceKind.LocalOrder, true));
                }

            }
        }

        /// <summary>
        /// This shows the GUI name of the license-derived mode, so the text can change when
        /// licenses change without any setting changing.
        /// </summary>
        public override string ToString()
        {
            return ViewerMode.GetGUIName();
        }

        /// <summary>
        /// The result is formatted as "&lt;id&gt; (&lt;mode&gt;)". With mode None the id is the
        /// system ID from the serial number service; otherwise it is the license service's
        /// LicenseID.
        /// </summary>
        public string LicenseID
        {
            get
            {
                var licenseService = ServiceExtensions.Services[ServiceType.License] as ILicenseService;
                if (ViewerMode == WorkflowEditorMode.None)
                {
                    var serialNumberService = ServiceExtensions.Services[ServiceType.SerialNumber] as ISerialNumberService;
                    return $"{serialNumberService.SystemID} ({ViewerMode})";
                }
                return $"{licenseService.LicenseID} ({ViewerMode})";
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling setter's name, for example AutoSave. The event
        /// starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private static Logger log = LogManager.GetCurrentClassLogger();
        #endregion Methods
    }

}

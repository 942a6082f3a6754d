/*
 * Holds rewinder settings and converts the distances it stores in millimetres into camera lines or
 * repeats, using the user settings handed in through SetUserSettings. Most setters write only on a
 * real change and raise PropertyChanged unless IsDeserializing is set; the MediumDefectColor,
 * LargeDefectColor, SteadyWasteSignal and CreateAutoWasteSignals setters raise it regardless of
 * that flag. The list of roll ticket source infos is kept in step with a service from the service
 * registry: entries are pushed to the service, and the service's Added and Removed events feed
 * back into the list. The derived offset properties read m_UserSettings, so they throw a
 * NullReferenceException before SetUserSettings has run or after Dispose has cleared it.
 */
using AuxiliaryFunctions.Extensions;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TubeContracts.Configuration;
using JalbeNix.Serialization.Xml;

namespace Brilato.Core.SystemSettings.QLink
{
    public class RewinderConfiguration : IRewinderConfiguration, IRollMapColorsConfiguration, IDefectImageViewControllerConfig, IRollManagementSettings, IDisposable, ICustomDeserializable, System.ComponentModel.INotifyPropertyChanged
    {
        #region Members
        /// <summary>
        /// Distance from camera to workflow waste in millimetres; WorkflowToWasteOffset_lines and
        /// WorkflowToWasteOffset_Repeats both derive from it.
        /// </summary>
        private long m_CameraToWorkflowWaste;
        private bool m_FilterEnabled;
        private bool m_GroupingEnabled;
        private System.Windows.Rect m_ImageViewWindowBounds;
        private nqUserSettings m_UserSettings;
        /// <summary>
        /// Default for AdditionalSignalEnqueuingOffset; the setter keeps later values within the
        /// bounds 0 and 1.
        /// </summary>
        private double m_AdditionalEnqueuingFactor = 0.1;
        /// <summary>
        /// Default for RetroSpectRatio; the setter keeps later values within the bounds 5 and 95.
        /// </summary>
        private int retroSpectRatio = 90;
        private bool m_stopForNotInspected;
        private long m_SynchronizationOffset;
        private bool m_showWastePosition;
        private bool m_SteadyWasteSignal;
        private bool m_loadInverted = true;
        private List<IRollTicketSourceInfo> m_SourceInfos = new List<IRollTicketSourceInfo>();
        /// <summary>
        /// Resolved by the field initializer, so it is set before the constructor body calls
        /// AddToSourceService. The cast is a direct cast: a null entry leaves the field null, which
        /// every user of the field checks for, while an entry of another type would throw during
        /// construction.
        /// </summary>
        private IRollTicketSourceInfoService m_SourceInfoService = (IRollTicketSourceInfoService)ServiceExtensions.Services[ServiceType.RollTicketSourceInfoService];
        private bool m_canSeal;
        private bool m_CreateAutoWasteSignals;
        #endregion
        #region Properties
        public bool IsDeserializing { get; set; }

        public List<IRollTicketSourceInfo> SourceInfos
        {
            get { return m_SourceInfos; }
            // The setter compares references only, so assigning the same list instance again does
            // not push its entries to the service a second time.
            set
            {
                if (m_SourceInfos == value)
                    return;

                m_SourceInfos = value;
                // Only the new list is pushed; the service events then add to and remove from this
                // new list.
                AddToSourceService();
            }
        }
        public long WorkflowDefectOffset
        {
            // Difference of two user-setting distances in millimetres; the result can be negative
            // when the defect lies beyond the target.
            get { return m_UserSettings.CameraToTarget_mm - m_UserSettings.CameraToDefect_mm; }
        }
        public long WorkflowDefectOffset_lines
        {
            // Math.Ceiling rounds the quotient up when the division is fractional: for example, 10
            // mm at 0.3 mm per line gives 33.3, reported as 34 lines.
            get { return (long)Math.Ceiling(this.WorkflowDefectOffset / m_UserSettings.CameraResolution_mm); }
        }
        public long WorkflowToWasteOffset_lines
        {
            get { return (long)Math.Ceiling(this.m_CameraToWorkflowWaste / m_UserSettings.CameraResolution_mm); }
        }
        public long SynchronizationOffset_lines
        {
            get { return (long)Math.Ceiling(m_SynchronizationOffset / m_UserSettings.CameraResolution_mm); }
        }
        public int WorkflowToWasteOffset_Repeats
        {
            // Same rounding as the line conversions but per physical repeat, then cast to int: 250
            // mm with a 100 mm repeat gives 2.5, reported as 3 repeats.
            get { return (int)Math.Ceiling(this.m_CameraToWorkflowWaste / m_UserSettings.PhysicalRepeatHeight_mm); }
        }
        public long WorkflowToWasteOffset
        {
            get { return m_CameraToWorkflowWaste; }
            set
            {
                if (m_CameraToWorkflowWaste != value)
                {
                    m_CameraToWorkflowWaste = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("WorkflowToWasteOffset");
                }
            }
        }
        public bool StopForNotInspected
        {
            get { return m_stopForNotInspected; }
            set
            {
                if (m_stopForNotInspected != value)
                {
                    m_stopForNotInspected = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("StopForNotInspected");
                }
            }
        }
        public long SynchronizationOffset
        {
            get { return m_SynchronizationOffset; }
            set
            {
                if (m_SynchronizationOffset != value)
                {
                    m_SynchronizationOffset = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("SynchronizationOffset");
                }
            }
        }
        public int RetroSpectRatio
        {
            get
            {
                return retroSpectRatio;
            }
            set
            {
                // The value passes through LimitValue with bounds 5 and 95 before the comparison,
                // so both the change test and the notification see the limited value.
                value = AuxiliaryFunctions.AuxMath.LimitValue(value, 5, 95);
                if (retroSpectRatio != value)
                {
                    retroSpectRatio = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("RetroSpectRatio");
                }
            }
        }

        public double AdditionalSignalEnqueuingOffset
        {
            get
            {
                return m_AdditionalEnqueuingFactor;
            }
            set
            {
                // The value passes through LimitValue with bounds 0 and 1 before the comparison; a
                // value that comes out equal to the stored one raises no notification.
                value = AuxiliaryFunctions.AuxMath.LimitValue(value, 0d, 1d);
                if (value != m_AdditionalEnqueuingFactor)
                {
                    m_AdditionalEnqueuingFactor = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("AdditionalSignalEnqueuingOffset");
                }
            }
        }

        public bool LoadRollInverted
        {
            get
            {
                return m_loadInverted;
            }
            set
            {
                if (m_loadInverted != value)
                {
                    m_loadInverted = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("LoadRollInverted");
                }
            }
        }
        public Rect DefectImageWindowBounds
        {
            get
            {
                return m_ImageViewWindowBounds;
            }
            set
            {
                if (m_ImageViewWindowBounds != value)
                {
                    m_ImageViewWindowBounds = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("DefectImageWindowBounds");
                }
            }
        }
        /// <summary>
        /// Show the defect image window?
        /// </summary>
        public bool ShowDefectImageWindow
        {
            get
            {
                // Fixed to true; there is no backing field and no setter.
                return true;
            }
        }

        #region events
        /// <summary>
        /// Implement <see cref="System.ComponentModel.INotifyPropertyChanged"/> interface.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = ((a, b) => { });
        #endregion

        #region private members
        /// <summary>
        /// Default colours for the roll map; RestoreColors hands this object to RestoreColorsEx.
        /// </summary>
        private System.Windows.Media.Color m_SmallDefectColor = System.Windows.Media.Colors.Gold;
        private System.Windows.Media.Color m_MediumDefectColor = System.Windows.Media.Colors.Orange;
        private System.Windows.Media.Color m_LargeDefectColor = System.Windows.Media.Colors.Red;
        private System.Windows.Media.Color m_AcceptedDefectColor = System.Windows.Media.Colors.Green;
        #endregion

        public System.Windows.Media.Color AcceptedDefectColor
        {
            get
            {
                return m_AcceptedDefectColor;
            }
            set
            {
                if (value != this.m_AcceptedDefectColor)
                {
                    this.m_AcceptedDefectColor = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("AcceptedDefectColor");
                }
            }
        }

        public System.Windows.Media.Color SmallDefectColor
        {
            get
            {
                return m_SmallDefectColor;
            }
            set
            {
                if (value != this.m_SmallDefectColor)
                {
                    this.m_SmallDefectColor = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("SmallDefectColor");
                }
            }
        }

        public System.Windows.Media.Color MediumDefectColor
        {
            get
            {
                return m_MediumDefectColor;
            }
            set
            {
                if (value != this.m_MediumDefectColor)
                {
                    this.m_MediumDefectColor = value;
                    // Raised even while IsDeserializing is true, unlike the small and accepted
                    // colours.
                    NotifyPropertyChange("MediumDefectColor");
                }
            }
        }

        public System.Windows.Media.Color LargeDefectColor
        {
            get
            {
                return m_LargeDefectColor;
            }
            set
            {
                if (value != this.m_LargeDefectColor)
                {
                    this.m_LargeDefectColor = value;
                    NotifyPropertyChange("LargeDefectColor");
                }
            }
        }

        public bool FilterEnabled
        {
            get { return m_FilterEnabled; }
            set
            {
                if (m_FilterEnabled != value)
                {
                    m_FilterEnabled = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("FilterEnabled");
                }
            }
        }
        public bool GroupingEnabled
        {
            get { return m_GroupingEnabled; }
            set
            {
                if (m_GroupingEnabled != value)
                {
                    m_GroupingEnabled = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("GroupingEnabled");
                }
            }
        }
        public bool CanSeal
        {
            get { return m_canSeal; }
            set
            {
                if (m_canSeal != value)
                {
                    m_canSeal = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("CanSeal");
                }
            }
        }
        public bool ShowWastePosition
        {
            get { return m_showWastePosition; }
            set
            {
                if (value != m_showWastePosition)
                {
                    m_showWastePosition = value;
                    if (IsDeserializing == false)
                        NotifyPropertyChange("ShowWastePosition");
                }
            }
        }

        /// <summary>
        /// Waste generation mode.
        /// If false (default), generate sequences of waste signals only between defects.
        /// If true, generate waste signals to fill the nearest signal gap, regardless of what else is between. 
        /// </summary>
        public bool SteadyWasteSignal
        {
            get { return m_SteadyWasteSignal; }
            set
            {
                if (m_SteadyWasteSignal != value)
                {
                    m_SteadyWasteSignal = value;
                    // Notifies even while IsDeserializing is true.
                    NotifyPropertyChange("SteadyWasteSignal");
                }
            }
        }

        public bool CreateAutoWasteSignals
        {
            get
            {
                return m_CreateAutoWasteSignals;
            }
            set
            {
                if (value != m_CreateAutoWasteSignals)
                {
                    m_CreateAutoWasteSignals = value;
                    NotifyPropertyChange("CreateAutoWasteSignals");
                }
            }
        }
        #endregion

        #region construction
        /// <summary>
        /// The list is still the empty initial list here, so AddToSourceService pushes nothing yet.
        /// Subscribing only after that call means no Added events are handled during construction.
        /// </summary>
        protected internal RewinderConfiguration()
        {
            AddToSourceService();
            AttachToServiceEvents();
        }
        /// <summary>
        /// Events are detached before the list is cleared, so a late Added event cannot refill it.
        /// After this call, reading a derived offset property throws because m_UserSettings is
        /// null.
        /// </summary>
        public void Dispose()
        {
            m_UserSettings = null;
            this.DetachFromServiceEvents();
            this.SourceInfos.Clear();
        }
        /// <summary>
        /// Pushes the entries only when the source info service exists, a license service is
        /// registered and it reports a QLink rewinder; otherwise the list stays local.
        /// </summary>
        private void AddToSourceService()
        {
            if (m_SourceInfoService == null)
            {
                return;
            }
            var licenseService = ServiceExtensions.Services[ServiceType.LicenseService] as ILicenseService;
            if (licenseService == null)
            {
                return;
            }
            if (!licenseService.IsQLinkRewinder())
            {
                return;
            }

            foreach(var info in this.SourceInfos)
            {
                m_SourceInfoService?.Add(info);
            }

        }
        /// <summary>
        /// Each subscription made here is undone in DetachFromServiceEvents, which Dispose calls.
        /// </summary>
        private void AttachToServiceEvents()
        {
            if (m_SourceInfoService == null)
                return;

            m_SourceInfoService.Added += SourceInfoService_Added;
            m_SourceInfoService.Removed += SourceInfoService_Removed;
        }
        private void DetachFromServiceEvents()
        {
            if (m_SourceInfoService == null)
                return;

            m_SourceInfoService.Added -= SourceInfoService_Added;
            m_SourceInfoService.Removed -= SourceInfoService_Removed;
        }
        private void SourceInfoService_Removed(IRollTicketSourceInfo info)
        {
            // List.Remove takes out the first entry it finds equal through Equals; if nothing
            // matches, the list is unchanged.
            this.SourceInfos.Remove(info);
        }
        private void SourceInfoService_Added(IRollTicketSourceInfo info)
        {
            // Entries are de-duplicated by UNCPath rather than by identity, so an info the service
            // reports for a path the list already holds is ignored; this also covers entries this
            // class pushed itself.
            if (SourceInfos.Any(p => p.UNCPath == info.UNCPath) == false)
                SourceInfos.Add(info);
        }
        #endregion

        #region public methods

        /// <summary>
        /// This method must allow for the settings to not yet be available. It will be called
        /// again when settings become available. A reference to the user settings manager is
        /// used for convenience only.
        /// </summary>
        public void SetUserSettings(nqUserSettings aUserSettings)
        {
            // Only stores the reference; nothing is recalculated, because every derived property
            // reads the settings each time it is accessed.
            m_UserSettings = aUserSettings;
        }
        #endregion

        #region Methods
        public void RestoreColors()
        {
            RollMapColorsConfigurationExtension.RestoreColorsEx(this);
        }
        #endregion
        #region helper methods
        /// <summary>
        /// The callers pass the property name explicitly, so the CallerMemberName default is not
        /// used. PropertyChanged starts with an empty handler, so invoking it without a null check
        /// is valid even when no one has subscribed.
        /// </summary>
        private void NotifyPropertyChange([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}

/*
 * Persisted settings for lane dividers: divider positions in mm, disabled lane indexes, the
 * minimum lane width, the lane limit and a dialog flag. Each of these raises PropertyChanged only
 * when its value changes. The pixel count, window width and scale are read live from services
 * resolved in Initialize, so neither they nor AssignAs may be used before Initialize has run.
 */
using AuxiliaryFunctions.Extensions;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TubeContracts.Configuration;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace JalbeNix.Lanes
{
    /// <summary>
    /// Settings container for LaneDivider.
    /// </summary>
    [StoreIn(StoreIn.Lanes)]
    public class LaneDividerSettings : ILaneDividerSettings, IInitializableSettings, IAssignableSetting
    {
        private IScanModeInspectionSetting m_StripeCameraSettings;
        private IDistortionService m_DistortionService;
        private IUserControlScaleService m_UserControlScaleService;

        #region ISetting
        /// <summary>
        /// The empty handler lets NotifyPropertyChange invoke the event without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged= (_, __) => { /*make sure never to be null*/ };

        public LaneDividerSettings()
        {
        }

        public IEnumerable<SettingsType> Types => new[] { SettingsType.LaneDividerSettings };

        [Description("Sum of used pixels of all cameras.")]

        public int StripeWidthTotalNumberOfUsedPixels => m_StripeCameraSettings.StripeWidthTotalNumberOfUsedPixels;

        [Description("Width of reference image control.")]

        public int UserControlWindowWidth => m_UserControlScaleService.UserControlWindowWidth;

        [Description("Scale between UserControlWindowWidth and StripeWidthTotalNumberOfUsedPixels.")]
        public double UserControlScale => (double)m_UserControlScaleService.UserControlWindowWidth / m_StripeCameraSettings.StripeWidthTotalNumberOfUsedPixels;

        private double[] m_PositionsMM = Array.Empty<double>();
        [Description("Lane divider positions in housing coordinates.")]
        public double[] PositionsMM
        {
            get => m_PositionsMM;
            set
            {
                // The array is stored as given, not copied, so later changes to it by the caller
                // raise no event.
                if (!value.IsEqual(m_PositionsMM))
                {
                    m_PositionsMM = value;
                    NotifyPropertyChange();
                }
            }
        }

        private int[] m_DisabledLanes = Array.Empty<int>();
        [Description("Indexes of disabled lanes.")]
        public int[] DisabledLanes
        {
            get => m_DisabledLanes;
            set
            {
                if (!value.IsEqual(m_DisabledLanes))
                {
                    m_DisabledLanes = value;
                    NotifyPropertyChange();
                }
            }
        }

        private double m_MinLaneWidthMM = 20;
        [Description("Minimum lane width in mm.")]
        public double MinLaneWidthMM
        {
            get => m_MinLaneWidthMM;
            set
            {
                if (m_MinLaneWidthMM != value)
                {
                    m_MinLaneWidthMM = value;
                    NotifyPropertyChange();
                }
            }
        }

        private int m_MaxNumberOfLanes = 20;
        /// <summary>
        /// Lane masks in MaskExtensions use one bit per lane index in a 32-bit value.
        /// </summary>
        [Description("Maximum number of lanes. Shouldn't be higher than 31. Values greater than 20 haven't been tested yet.")]
        public int MaxNumberOfLanes
        {
            get => m_MaxNumberOfLanes;
            set
            {
                if (m_MaxNumberOfLanes != value)
                {
                    m_MaxNumberOfLanes = value;
                    NotifyPropertyChange();
                }
            }
        }


        private bool m_UseEnhancedLaneSettings = true;
        [Description("Show enhanced lane setting dialog instead of numeric key pad.")]
        public bool UseEnhancedLaneSettings
        {
            get => m_UseEnhancedLaneSettings;
            set
            {
                if (m_UseEnhancedLaneSettings != value)
                {
                    m_UseEnhancedLaneSettings = value;
                    NotifyPropertyChange();
                }
            }
        }
        #endregion ISetting

        /// <summary>
        /// True only once all three dependencies have been resolved.
        /// </summary>
        public bool Initialized => m_DistortionService != null
                                   && m_StripeCameraSettings != null 
                                   && m_UserControlScaleService != null;

        public void AssignAs(object source, StoreIn storeIn)
        {
            // Sources of another type or store location are ignored.
            if (storeIn == StoreIn.Lanes && source is LaneDividerSettings settings)
            {
                MaxNumberOfLanes = settings.MaxNumberOfLanes;
                MinLaneWidthMM = settings.MinLaneWidthMM;
                UseEnhancedLaneSettings = settings.UseEnhancedLaneSettings;
                DisabledLanes = settings.DisabledLanes;

                // Fewer than two divider positions define no lane, so a single lane spans the mm
                // positions of pixel 0 and of the last used pixel. These are sorted because the
                // mapping may be reversed, and the step needs the distortion service from
                // Initialize.
                if (settings.PositionsMM.Length < 2)
                {
                    double minPosMM = m_DistortionService.GetAbsolutePositionOutsideMM(0);
                    double maxPosMM = m_DistortionService.GetAbsolutePositionOutsideMM(StripeWidthTotalNumberOfUsedPixels);

                    PositionsMM = new[] { Math.Min(minPosMM, maxPosMM), Math.Max(minPosMM, maxPosMM) };
                }
                else
                {
                    PositionsMM = settings.PositionsMM;
                }
                // An empty property name tells listeners that all properties may have changed; it
                // follows the per-property events the setters above already raised.
                NotifyPropertyChange(string.Empty);
            }
        }

        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            // The calling member's name becomes the property name in the event.
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Initialize()
        {
            // Returns early once all three lookups have succeeded; if any came back null, the next
            // call repeats all of them.
            if (Initialized)
            {
                return;
            }

            m_StripeCameraSettings = Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;
            m_DistortionService = Services[ServiceType.DistortionService] as IDistortionService;
            m_UserControlScaleService = Services[ServiceType.UserControlScaleService] as IUserControlScaleService;
        }
    }
}

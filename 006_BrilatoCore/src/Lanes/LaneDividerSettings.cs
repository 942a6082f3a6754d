/*
 * Holds the user-stored lane divider settings: divider positions in millimetres, disabled lane
 * indices, minimum lane width, lane count limit and an enhanced-settings flag. Each setter raises
 * PropertyChanged only when the value differs from the stored one. Initialize pulls the stripe
 * camera settings, the distortion service and the scan-mode inspection settings from the shared
 * registries, and the derived properties and position validation depend on them. Every array
 * written to PositionsMM passes through ValidatePositions first, which falls back to the full
 * stripe width when the input is missing, too short, non-finite or out of range. Assign copies
 * another instance property by property and then signals that all properties changed.
 */
using AuxiliaryFunctions.Extensions;
using JalbeNix.ServiceRegistry;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TubeContracts.Configuration;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core.Lanes
{
    [StoreIn(StoreIn.User)]
    public class LaneDividerSettings : ILaneDividerSettings
    {
        /// <summary>
        /// Starts as an empty delegate so NotifyPropertyChange can raise the event without a null
        /// check when nobody has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        private StripeCameraSettings m_StripeCameraSettings;

        private IDistortionService m_DistortionService;
        private IScanModeInspectionSetting m_ScanModeInspectionSettings;

        public LaneDividerSettings()
        {

        }

        #region ISettings

        public SettingsType[] Types { get => new SettingsType[] { SettingsType.LaneDivider }; }

        /// <summary>
        /// Reads through the scan-mode inspection settings, so it is only usable after Initialize
        /// has set them.
        /// </summary>
        public int StripeWidthTotalNumberOfUsedPixels => m_ScanModeInspectionSettings.StripeWidthTotalNumberOfUsedPixels;

        /// <summary>
        /// Bildschirm Breite
        /// </summary>
        public int UserControlWindowWidth => GD.Settings.UserControlWindowWidth;

        /// <summary>
        /// Faktor Skalierung Anzeige
        /// </summary>
        public double UserControlScale => (double)GD.Settings.UserControlWindowWidth / (double)m_ScanModeInspectionSettings.StripeWidthTotalNumberOfUsedPixels;

        private double[] m_PositionsMM = Array.Empty<double>();
        /// <summary>
        /// Spur Teiler Positionen
        /// </summary>
        public double[] PositionsMM
        {
            get => m_PositionsMM;
            set
            {
                // The equality check compares the validated array, not the caller's input, so
                // input that validates to the current positions raises no notification.
                value = ValidatePositions(value);
                if (!value.IsEqual(m_PositionsMM))
                {
                    m_PositionsMM = value;
                    NotifyPropertyChange(nameof(PositionsMM));
                }
            }
        }

        private int[] m_DisabledLanes = Array.Empty<int>();
        /// <summary>
        /// deaktivierte Spuren
        /// </summary>
        public int[] DisabledLanes
        {
            get => m_DisabledLanes;
            set
            {
                if (!value.IsEqual(m_DisabledLanes))
                {
                    m_DisabledLanes = value;
                    NotifyPropertyChange(nameof(DisabledLanes));
                }
            }
        }

        private double m_MinLaneWidthMM = 20;
        /// <summary>
        /// minimale Spur Breite
        /// </summary>
        public double MinLaneWidthMM
        {
            get => m_MinLaneWidthMM;
            set
            {
                if (value != m_MinLaneWidthMM)
                {
                    m_MinLaneWidthMM = value;
                    NotifyPropertyChange(nameof(MinLaneWidthMM));
                }
            }
        }

        private int m_MaxNumberOfLanes = 20;
        /// <summary>
        /// maximale Anzahl Spuren
        /// </summary>
        public int MaxNumberOfLanes
        {
            get => m_MaxNumberOfLanes;
            set
            {
                if (value != m_MaxNumberOfLanes)
                {
                    m_MaxNumberOfLanes = value;
                    NotifyPropertyChange(nameof(MaxNumberOfLanes));
                }
            }
        }

        private bool m_UseEnhancedLaneSettings = true;
        public bool UseEnhancedLaneSettings
        {
            get => m_UseEnhancedLaneSettings;
            set
            {
                if (value != m_UseEnhancedLaneSettings)
                {
                    m_UseEnhancedLaneSettings = value;
                    NotifyPropertyChange(nameof(UseEnhancedLaneSettings));
                }
            }

        }

        #endregion ISettings

        
        /// <summary>
        /// True only once all three lookups resolved to the expected types; Initialize checks it to
        /// skip repeated lookups.
        /// </summary>
        public bool Initialized => m_DistortionService != null && m_StripeCameraSettings != null && m_ScanModeInspectionSettings != null;
        #region IInitializableSettings

        public void Assign(object source)
        {
            // settings --> this
            if (source is LaneDividerSettings m)
            {
                // PositionsMM goes last, so its validation runs after the other values are in
                // place.
                MaxNumberOfLanes = m.MaxNumberOfLanes;
                MinLaneWidthMM = m.MinLaneWidthMM;
                UseEnhancedLaneSettings = m.UseEnhancedLaneSettings;
                DisabledLanes = m.DisabledLanes;
                PositionsMM = m.PositionsMM;
                // An empty property name tells binding listeners that every property may have
                // changed, in addition to the individual notifications the setters raised.
                NotifyPropertyChange(string.Empty);
            }
        }

        public double[] ValidatePositions(double[] positions)
        {
            // Before Initialize supplies the distortion service, positions are returned unchecked,
            // including null.
            if (m_DistortionService == null)
            {
                return positions;
            }

            // With fewer than two values no lane can be formed, so the two outer edges are
            // returned: pixel 0 and the last used pixel converted to millimetres, smaller first.
            // For example, edges of 850 and 10 mm give [10, 850].
            if (positions == null || positions.Length < 2 || positions.Any(x => double.IsNaN(x) || double.IsInfinity(x)))
            {
                double left = m_DistortionService.GetAbsolutePositionOutsideMM(0);
                double right = m_DistortionService.GetAbsolutePositionOutsideMM(StripeWidthTotalNumberOfUsedPixels);
                return new double[] { Math.Min(left, right), Math.Max(left, right) };
            }

            double _left = m_DistortionService.GetAbsolutePositionOutsideMM(0);
            double _right = m_DistortionService.GetAbsolutePositionOutsideMM(StripeWidthTotalNumberOfUsedPixels);

            // A single value beyond either edge discards the whole array instead of clamping that
            // value. The order and spacing of in-range values are not checked here.
            if (positions.Any(x => x < Math.Min(_left, _right) || x > Math.Max(_left, _right)))
            {
                // reset back to full tube wall
                return ValidatePositions(null);
            }

            return positions;
        }

        private void NotifyPropertyChange([CallerMemberName]string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public void Initialize()
        {
            if (Initialized) return;

            // Each lookup uses an as-cast, so a missing or differently typed entry leaves its
            // field null and Initialized false, and a later call retries.
            m_StripeCameraSettings = Settings[SettingsType.StripeCamera] as StripeCameraSettings;
            m_DistortionService = Services[ServiceType.Distortion] as IDistortionService;
            m_ScanModeInspectionSettings = Settings[SettingsType.InspectionScanMode] as IScanModeInspectionSetting;
        }
        #endregion IInitializableSettings

    }
}

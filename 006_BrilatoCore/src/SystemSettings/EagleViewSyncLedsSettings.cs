/*
 * Stores the system-wide sync LED options: orientation and stripe inversion, how many offsets are
 * averaged, and the brightness threshold. Each setter raises a change notification only when the
 * value really changes. Assign copies these values from any ISyncLeds source through the same
 * setters.
 */
using System;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration.EagleView;
using TubeContracts.Pattern;

namespace Brilato.Core.SystemSettings
{
    [StoreIn(StoreIn.System)]
    public class EagleViewSyncLedsSettings : NotifyPropertyChanged, IInitializableSettings, ISyncLeds
    {
        public bool Initialized => true;
        public System.Collections.Generic.IEnumerable<SettingsType> Types => new SettingsType[] { SettingsType.EagleViewSyncLeds };

        #region SYNC LEDs

        /// <summary>
        /// Turns the inversion flag into a sign, -1 when inverted and +1 otherwise, so callers can
        /// multiply positions by it.
        /// </summary>
        public int SyncLedOrientation
        {
            get { return SyncLedOrientationInvert ? -1 : 1; }
            
        }

        private bool m_SyncLedOrientationInvert = false;
        public bool SyncLedOrientationInvert
        {
            get { return m_SyncLedOrientationInvert; }
            set
            {
                if (value != m_SyncLedOrientationInvert)
                {
                    m_SyncLedOrientationInvert = value;
                    NotifyPropertyChange("SyncLedOrientationInvert");
                }
            }
        }

        private bool m_SyncLedStripeInvert = false;
        public bool SyncLedStripeInvert
        {
            get { return m_SyncLedStripeInvert; }
            set
            {
                if (value != m_SyncLedStripeInvert)
                {
                    m_SyncLedStripeInvert = value;
                    NotifyPropertyChange("SyncLedStripeInvert");
                }
            }
        }

        private int m_SyncLedOffsetAveragingElementCount = 1;
        public int SyncLedOffsetAveragingElementCount
        {
            get { return m_SyncLedOffsetAveragingElementCount; }
            set
            {
                // Clamped before the comparison, so 0 or -5 is stored as 1. At least one element
                // is always averaged, and a clamped value equal to the current one raises no
                // events.
                value = Math.Max(1, value);
                if (value != m_SyncLedOffsetAveragingElementCount)
                {
                    m_SyncLedOffsetAveragingElementCount = value;
                    NotifyPropertyChange("SyncLedOffsetAveragingElementCount");
                    // Raised after the property notification, for listeners that only need this
                    // one setting.
                    SyncLedOffsetAveragingElementCountChanged?.Invoke();
                }
            }
        }

        public event Action SyncLedOffsetAveragingElementCountChanged;

        private int m_BrightnessThreshold = 128;
        /// <summary>
        /// The gray value (0-255) above which a sync LED counts as lit; half the range by default.
        /// </summary>
        public int BrightnessThreshold
        {
            get { return m_BrightnessThreshold; }
            set
            {
                if (value != m_BrightnessThreshold)
                {
                    m_BrightnessThreshold = value;
                    NotifyPropertyChange("BrightnessThreshold");
                }
            }
        }

        /// <summary>
        /// The sync LED X and Y offsets of the old SystemSettings.xml (TraversingCameraConfiguration);
        /// the legacy migration moves them into every scan mode's TraversingCameraSyncLedOffsetX/Y
        /// and clears them, so they are null in the store.
        /// </summary>
        public int[] LedX;
        public int[] LedY;

        #endregion

        /// <summary>
        /// Sources that do not implement ISyncLeds are ignored. LedX and LedY are not copied, and
        /// going through the setters means the averaging clamp and the change events apply here as
        /// well.
        /// </summary>
        public void Assign(object source)
        {
            var leds = source as ISyncLeds;
            if (leds != null)
            {
                SyncLedOrientationInvert = leds.SyncLedOrientationInvert;
                SyncLedStripeInvert = leds.SyncLedStripeInvert;
                SyncLedOffsetAveragingElementCount = leds.SyncLedOffsetAveragingElementCount;
                BrightnessThreshold = leds.BrightnessThreshold;
            }
        }

        /// <summary>
        /// Nothing needs resolving here, which is why Initialized is fixed at true.
        /// </summary>
        public void Initialize()
        {

        }
    }
}

/*
 * Holds the persisted roll map display options: defect colors by size, roll direction, auto
 * full-scale limits, units and length display, image and camera error display, preferred repeat
 * width and a flush interval. The single object answers for the three settings kinds listed in
 * Type, so the same values serve roll map, string formatting and roll length visualizing settings.
 * Every setter stores the value and raises PropertyChanged through NotifyPropertyChange only when
 * it differs from the current one. Assign copies another instance's values through these setters.
 * RestoreToDefaults and RestoreColors hand over to the RestoreColorsEx extension.
 */
using JalbeNix.ServiceRegistry;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeSystem.Objects;

namespace Brilato.Core.SystemSettings.QLink
{
    /// <summary>
    /// Contains user settings which change the visualization of the rollmap.
    /// </summary>
    [StoreIn(StoreIn.LocalDirectory)]
    [SaveAs("QLinkEditorRollMapSettings.xml")]
    public class QLinkEditorRollMapConfiguration : ISettings, IQLinkRollMapConfiguration, IRollMapBaseSettings, INotifyPropertyChanged, IRollMapColorsConfiguration, IRollMapColorsSettings, IStringFormattingSettings, IRollLengthVisualizingSettings
    {
        #region Fields

        /// <summary>
        /// Default colors are Gold for small, Orange for medium, Red for large and Green for
        /// accepted defects. The setters compare by Color struct equality, so only a real change in
        /// channel values notifies.
        /// </summary>
        private Color m_SmallDefectColor = Colors.Gold;
        private Color m_MediumDefectColor = Colors.Orange;
        private Color m_LargeDefectColor = Colors.Red;
        private Color m_AcceptedDefectColor = Colors.Green;

        /// <summary>
        /// The direction is kept as the enum member's name, so the default is the text LeftRight
        /// and the setter compares by string.
        /// </summary>
        private string m_RollmapDirection = RollDirection.LeftRight.ToString();
        private bool m_autoFullScaleEnabledOnStartUp = true;
        /// <summary>
        /// Defaults are auto full scale on at startup with a limit of 1000 defects, metric units
        /// on, and length and image display off.
        /// </summary>
        private int m_autoFullScaleMaximumNumberOfDefects = 1000;
        private bool m_showLength;
        private bool m_metric = true;
        private bool m_showImages;
        /// <summary>
        /// The default repeat width is 8 screen pixels. The setter compares doubles exactly, so any
        /// unequal value, however close, raises PropertyChanged.
        /// </summary>
        private double m_userPreferredRepeatWidth = 8;
        /// <summary>
        /// The default flush interval is 30 seconds.
        /// </summary>
        private int m_FlushIntervalSeconds = 30;
        private bool m_ShowCameraErrors = true;

        #endregion

        public System.Collections.Generic.IEnumerable<SettingsType> Types => Type;
        /// <summary>
        /// The three entries register this one object against the roll map, string formatting and
        /// roll length visualizing settings types. A new array is built on each read.
        /// </summary>
        public SettingsType[] Type { get { return new[] { SettingsType.QLinkEditorRollMap, SettingsType.StringFormatting, SettingsType.RollLengthVisualizing }; } }

        public Settingsgroup Settingsgroup { get { return Settingsgroup.System; } }

        /// <inheritdoc/>
        public string Name { get { return "QLinkEditorRollMapSettings"; } }

        public Color SmallDefectColor
        {
            get
            {
                return m_SmallDefectColor;
            }
            set
            {
                if (value != m_SmallDefectColor)
                {
                    m_SmallDefectColor = value;
                    NotifyPropertyChange();
                }
            }
        }

        public Color MediumDefectColor
        {
            get
            {
                return m_MediumDefectColor;
            }
            set
            {
                if (value != m_MediumDefectColor)
                {
                    m_MediumDefectColor = value;
                    NotifyPropertyChange();
                }
            }
        }

        public Color LargeDefectColor
        {
            get
            {
                return m_LargeDefectColor;
            }
            set
            {
                if (value != m_LargeDefectColor)
                {
                    m_LargeDefectColor = value;
                    NotifyPropertyChange();
                }
            }
        }

        public Color AcceptedDefectColor
        {
            get
            {
                return m_AcceptedDefectColor;
            }
            set
            {
                if (value != m_AcceptedDefectColor)
                {
                    m_AcceptedDefectColor = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Any string is accepted; nothing here checks that it names a RollDirection member.
        /// </summary>
        public string RollmapDirection
        {
            get { return m_RollmapDirection; }
            set
            {
                if (m_RollmapDirection != value)
                {
                    m_RollmapDirection = value;
                    NotifyPropertyChange();
                }
            }
        }


        public bool AutoFullScaleEnabledOnStartUp
        {
            get
            {
                return m_autoFullScaleEnabledOnStartUp;
            }
            set
            {
                if (value != m_autoFullScaleEnabledOnStartUp)
                {
                    m_autoFullScaleEnabledOnStartUp = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// The limit is stored as given; no range is enforced, so zero or negative values are kept.
        /// </summary>
        public int AutoFullScaleMaximumNumberOfDefects
        {
            get
            {
                return m_autoFullScaleMaximumNumberOfDefects;
            }
            set
            {
                if (value != m_autoFullScaleMaximumNumberOfDefects)
                {
                    m_autoFullScaleMaximumNumberOfDefects = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool Metric
        {
            get
            {
                return m_metric;
            }
            set
            {
                if (value != m_metric)
                {
                    m_metric = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool ShowLength
        {
            get
            {
                return m_showLength;
            }
            set
            {
                if (value != m_showLength)
                {
                    m_showLength = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool ShowImages
        {
            get
            {
                return m_showImages;
            }
            set
            {
                if (value != m_showImages)
                {
                    m_showImages = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool ShowCameraErrors
        {
            get { return m_ShowCameraErrors; }
            set
            {
                if (value != m_ShowCameraErrors)
                {
                    m_ShowCameraErrors = value;
                    NotifyPropertyChange();
                }
            }
        }

        public double UserPreferredRepeatWidthInScreenPixel
        {
            get { return m_userPreferredRepeatWidth; }
            set
            {
                if (value != m_userPreferredRepeatWidth)
                {
                    m_userPreferredRepeatWidth = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

        /// <summary>
        /// All defaults come from the field initializers; nothing else is set up here.
        /// </summary>
        public QLinkEditorRollMapConfiguration()
        {
        }

        /// <summary>
        /// This delegates to the RestoreColorsEx extension method, called on this instance.
        /// </summary>
        public void RestoreColors()
        {
            this.RestoreColorsEx();
        }

        /// <summary>
        /// Resetting goes only through RestoreColors, so its effect is whatever that method
        /// restores.
        /// </summary>
        public void RestoreToDefaults() => RestoreColors();

        public int FlushIntervalSeconds
        {
            get { return m_FlushIntervalSeconds; }
            set
            {
                if (m_FlushIntervalSeconds != value)
                {
                    m_FlushIntervalSeconds = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Null or any other type is ignored. Otherwise direction, full-scale settings, colors,
        /// display flags, repeat width, flush interval and camera error display are copied through
        /// the setters, so only values that differ raise PropertyChanged.
        /// </summary>
        public void Assign(object src)
        {
            QLinkEditorRollMapConfiguration rollmapEditorSettings = src as QLinkEditorRollMapConfiguration;
            if (rollmapEditorSettings != null)
            {

                RollmapDirection = rollmapEditorSettings.RollmapDirection;

                AutoFullScaleEnabledOnStartUp = rollmapEditorSettings.AutoFullScaleEnabledOnStartUp;
                AutoFullScaleMaximumNumberOfDefects = rollmapEditorSettings.AutoFullScaleMaximumNumberOfDefects;

                this.AcceptedDefectColor = rollmapEditorSettings.AcceptedDefectColor;
                this.SmallDefectColor = rollmapEditorSettings.SmallDefectColor;
                this.MediumDefectColor = rollmapEditorSettings.MediumDefectColor;
                this.LargeDefectColor = rollmapEditorSettings.LargeDefectColor;

                this.ShowImages = rollmapEditorSettings.ShowImages;

                this.UserPreferredRepeatWidthInScreenPixel = rollmapEditorSettings.UserPreferredRepeatWidthInScreenPixel;

                this.ShowLength = rollmapEditorSettings.ShowLength;
                this.ShowImages = rollmapEditorSettings.ShowImages;
                this.Metric = rollmapEditorSettings.Metric;

                FlushIntervalSeconds = rollmapEditorSettings.FlushIntervalSeconds;
                ShowCameraErrors = rollmapEditorSettings.ShowCameraErrors;
                UserPreferredRepeatWidthInScreenPixel = rollmapEditorSettings.UserPreferredRepeatWidthInScreenPixel;
            }

        }

        /// <summary>
        /// The display text is fixed and does not depend on any stored value.
        /// </summary>
        public override string ToString()
        {
            return "RollMap";
        }

        /// <summary>
        /// CallerMemberName supplies the setter's property name, for example Metric. The event's
        /// empty default handler lets it be raised without a null check.
        /// </summary>
        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Methods
        #endregion Methods
    }
}

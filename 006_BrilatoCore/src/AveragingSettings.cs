/*
 * Holds the averaging parameters as a settings object that raises PropertyChanged for each value
 * that actually changes, with setters that hold RepeatCount, ErosionSize and DilationSize inside
 * fixed ranges. Initialize fetches the inspection settings from the service registry. Active reads
 * UseCoarseInspection from those settings without a null check, so Initialize must have found them
 * before Active is read. Clone hands this object and a new private AveragingSettingsClone to
 * Reflection.AssignFromOther and returns the result as a detached object of the same interface.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using TubeContracts.Configuration;
using TubeContracts.IO;
using JalbeNix.ServiceRegistry;
using JalbeNix.Serialization.Xml;
using AuxiliaryFunctions;

namespace Brilato.Core
{
    /// <summary>
    /// Implements <see cref="IAveragingSettings"/>.
    /// </summary>
    [StoreIn(StoreIn.CoreSettings)]
    [ObsoleteFileName("Core_Averaging_AveragingSettings.xml")]
    public class AveragingSettings : IInitializableSettings, IAveragingSettings
    {
        #region Private members
        /// <summary>
        /// These initial values are what a fresh instance reports before any stored values are
        /// applied; m_RepeatCount of 1 keeps Active false until a larger count is set.
        /// </summary>
        private bool m_AutoDiscardReferenceRepeat = true;
        private int m_RepeatCount = 1;
        private bool m_Enabled = true;
        private int m_ErosionSize = 1;
        private int m_DilationSize = 1;
        private bool m_GenerateAveragingDebugImages;
        private bool m_MapAll;
        private double m_RegistrationPrecision = 0.85;
        /// <summary>
        /// These two fields bound RepeatCount only for requests above 1, and their own setters
        /// accept any int without checking that the minimum stays below the maximum.
        /// </summary>
        private int m_MaxRepeatCount = 20;
        private int m_MinRepeatCount = 4;
        /// <summary>
        /// The three-argument FromArgb gives an opaque colour, while the background uses alpha 225
        /// over white, so it stays partly see-through.
        /// </summary>
        private Color m_MaxOverlayColor = Color.FromArgb(0, 0, 255); // blue
        private Color m_MinOverlayColor = Color.FromArgb(0, 0, 255); // blue
        private Color m_BackgroundColor = Color.FromArgb(225, Color.White); // glassy
        private double m_DifferenceAmplificationFactor = 1.5;

        /// <summary>
        /// Stays null until Initialize finds an InspectionSettings in the registry; Initialized and
        /// Active both depend on it.
        /// </summary>
        private InspectionSettings m_InspectionSettings;
        #endregion Private members

        /// <summary>The names the property changes go out under, as the averaging creator tells them apart.</summary>
        public const string REPEAT_COUNT_PROPERTY = nameof(RepeatCount);
        /// <summary>
        /// Built with nameof, so each string equals the name that NotifyPropertyChanged sends
        /// through CallerMemberName, and renaming a property keeps the two in step.
        /// </summary>
        public const string AVERAGING_MAP_ALL_PROPERTY = nameof(AveragingMapAll);
        public const string ENABLED_PROPERTY = nameof(Enabled);
        public const string DILATION_SIZE_PROPERTY = nameof(DilationSize);
        public const string EROSION_SIZE_PROPERTY = nameof(ErosionSize);


        /// <summary>
        /// <inheritdoc cref="INotifyPropertyChanged"/>
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

        #region IAveragingSettings

        /// <summary>
        /// Returns true the averaging is enabled and the repeat count is larger than 1, false otherwise.
        /// </summary>
        public bool Active => RepeatCount > 1 && Enabled && !m_InspectionSettings.UseCoarseInspection;

        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.GenerateAveragingDebugImages"/>
        /// </summary>
        public bool GenerateAveragingDebugImages
        {
            get
            {
                return m_GenerateAveragingDebugImages;
            }
            set
            {
                // Comparing before assigning means that re-setting the current value raises no
                // PropertyChanged, so listeners react only to real changes; every setter below
                // follows this pattern.
                if (value != m_GenerateAveragingDebugImages)
                {
                    m_GenerateAveragingDebugImages = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.RegistrationPrecision"/>
        /// </summary>
        [StoreAsUser]
        public double RegistrationPrecision
        {
            get
            {
                return m_RegistrationPrecision;
            }

            set
            {
                // Any double is stored as given, with no range applied; the default is 0.85.
                if (value != m_RegistrationPrecision)
                {
                    m_RegistrationPrecision = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The maximal amalganation repeat count.
        /// </summary>
        public int MaxRepeatCount
        {
            get
            {
                return m_MaxRepeatCount;
            }

            set
            {
                // Changing a bound does not re-limit the RepeatCount already stored; a count
                // outside the new bounds stays until RepeatCount is assigned again.
                if (value != m_MaxRepeatCount)
                {
                    m_MaxRepeatCount = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The minimal amalganation repeat count.
        /// </summary>
        public int MinRepeatCount
        {
            get
            {
                return m_MinRepeatCount;
            }

            set
            {
                if (value != m_MinRepeatCount)
                {
                    m_MinRepeatCount = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.AveragingMapAll"/>
        /// </summary>
        [StoreAsUser]
        public bool AveragingMapAll
        {
            get
            {
                return m_MapAll;
            }
            set
            {
                if (value != m_MapAll)
                {
                    m_MapAll = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.MaxOverlayColor"/>
        /// </summary>
        [StoreAsUser]
        public Color MaxOverlayColor
        {
            get
            {
                return m_MaxOverlayColor;
            }
            set
            {
                // Color equality also compares how the colour was made, so a named colour and a
                // FromArgb value with the same channels count as different and still raise a
                // change.
                if (value != m_MaxOverlayColor)
                {
                    m_MaxOverlayColor = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.DifferenceAmplificationFactor"/>
        /// </summary>
        [StoreAsUser]
        public double DifferenceAmplificationFactor
        {
            get
            {
                return m_DifferenceAmplificationFactor;
            }
            set
            {
                if (value != m_DifferenceAmplificationFactor)
                {
                    m_DifferenceAmplificationFactor = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.MinOverlayColor"/>
        /// </summary>
        [StoreAsUser]
        public Color MinOverlayColor
        {
            get
            {
                return m_MinOverlayColor;
            }
            set
            {
                if (value != m_MinOverlayColor)
                {
                    m_MinOverlayColor = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.BackgroundColor"/>
        /// </summary>
        [StoreAsUser]
        public Color BackgroundColor
        {
            get
            {
                return m_BackgroundColor;
            }
            set
            {
                if (value != m_BackgroundColor)
                {
                    m_BackgroundColor = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.Enabled"/>
        /// </summary>
        [StoreAsUser]
        public bool Enabled
        {
            get
            {
                return m_Enabled;
            }
            set
            {
                if (m_Enabled != value)
                {
                    m_Enabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.RepeatCount"/>
        /// </summary>
        [StoreAsUser]
        [Description("Number of repeats used for averaging.")]
        public int RepeatCount
        {
            get
            {
                return m_RepeatCount;
            }
            set
            {
                // Counts of 1 or less, including zero and negatives, collapse to 1 and skip the
                // Min/Max limits, so averaging can be switched off through Active whatever the
                // bounds are.
                if (value <= 1)
                {
                    value = 1;
                }
                else
                {
                    // Above 1 the value is held between MinRepeatCount and MaxRepeatCount: with
                    // the defaults 4 and 20, setting 2 stores 4 and setting 50 stores 20.
                    value = AuxMath.LimitValue(value, MinRepeatCount, MaxRepeatCount);
                }

                // The comparison uses the limited value, so a request that limits to the current
                // count raises no event.
                if (m_RepeatCount != value)
                {
                    m_RepeatCount = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.ErosionSize"/>
        /// </summary>
        [StoreAsUser]
        [Description("Erosion size for averaged min image.")]
        public int ErosionSize
        {
            get
            {
                return m_ErosionSize;
            }
            set
            {
                // Held to 1 or 2: assigning 0 stores 1 and assigning 5 stores 2.
                value = AuxMath.LimitValue(value, 1, 2);

                if (value != m_ErosionSize)
                {
                    m_ErosionSize = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.DilationSize"/>
        /// </summary>
        [StoreAsUser]
        [Description("Dilation size for averaged max image.")]
        public int DilationSize
        {
            get
            {
                return m_DilationSize;
            }
            set
            {
                // Uses the same 1 to 2 limit as ErosionSize, so the max-image dilation and the
                // min-image erosion share one range.
                value = AuxMath.LimitValue(value, 1, 2);

                if (value != m_DilationSize)
                {
                    m_DilationSize = value;
                    NotifyPropertyChanged();
                }
            }
        }
        #endregion IAveragingSettings


        #region ISettings

        /// <summary>
        /// <inheritdoc cref="ISettings.Types"/>
        /// </summary>
        public IEnumerable<SettingsType> Types => new[] { SettingsType.CoreAveraging };

        #endregion ISettings


        /// <summary>
        /// <inheritdoc cref="IAveragingSettings.AutoDiscardReferenceRepeat"/>
        /// </summary>
        [StoreAsUser]
        public bool AutoDiscardReferenceRepeat
        {
            get
            {
                return m_AutoDiscardReferenceRepeat;
            }

            set
            {
                if (value != m_AutoDiscardReferenceRepeat)
                {
                    m_AutoDiscardReferenceRepeat = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name. PropertyChanged starts with an
        /// empty handler, so it can be invoked without a null check.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region IInitializableSettings

        /// <summary>
        /// <inheritdoc cref="IInitializableSettings.Initialized"/>
        /// </summary>
        public bool Initialized => m_InspectionSettings != null;

        /// <summary>
        /// <inheritdoc cref="IInitializableSettings.Initialize"/>
        /// </summary>
        public void Initialize()
        {
            // Returns early once inspection settings are held, so repeated calls keep the first
            // instance and do no second lookup.
            if (Initialized)
            {
                return;
            }

            // The as cast leaves the field null when the registry entry is not an
            // InspectionSettings, so Initialized stays false and a later call tries again.
            m_InspectionSettings = ServiceExtensions.Settings[SettingsType.CoreInspection] as InspectionSettings;
        }

        #endregion IInitializableSettings

        #region ICloneable

        /// <summary>
        /// <inheritdoc cref="ICloneable.Clone"/>
        /// </summary>
        public object Clone()
        {
            // The copy's setters neither limit values nor raise events, so values written to it
            // afterwards bypass the ranges enforced here.
            var clone = new AveragingSettingsClone();
            Reflection.AssignFromOther(this, clone);
            return clone;
        }
        #endregion

        #region Private class AveragingSettingsClone
        private class AveragingSettingsClone : BaseSettingsClone, IAveragingSettings
        {
            /// <summary>
            /// Settable here, so the copy keeps whatever Active value is written to it, instead of
            /// computing it from RepeatCount, Enabled and the inspection settings.
            /// </summary>
            public bool Active { get; set; }
            public bool AutoDiscardReferenceRepeat { get; set; }
            public bool AveragingMapAll { get; set; }
            public Color BackgroundColor { get; set; }
            public double DifferenceAmplificationFactor { get; set; }
            public int DilationSize { get; set; }
            public bool Enabled { get; set; }
            public int ErosionSize { get; set; }
            public bool GenerateAveragingDebugImages { get; set; }
            public Color MaxOverlayColor { get; set; }
            public int MaxRepeatCount { get; set; }
            public Color MinOverlayColor { get; set; }
            public int MinRepeatCount { get; set; }
            public double RegistrationPrecision { get; set; }
            public int RepeatCount { get; set; }
        }
        #endregion
    }
}

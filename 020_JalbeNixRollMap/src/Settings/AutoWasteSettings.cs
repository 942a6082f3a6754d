/*
 * Holds the auto-waste settings that are kept in the history store. Numeric setters pass the value
 * through AuxMath.LimitValue with fixed bounds, and notify only when the stored value actually
 * changes. The obsolete nullable Enabled only takes input: writing true or false translates into
 * AutoWasteMode, and the field is then reset. AutoWasteEnabled is derived from AutoWasteMode, and
 * AutoWasteMode raises a second notification for it when the derived value flips.
 */
using System;
using AuxiliaryFunctions;
using System.Collections;
using System.Collections.Generic;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;
using System.ComponentModel;
using System.Xml.Serialization;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;

namespace JalbeNix.RollMap.Settings
{
    [StoreIn(StoreIn.History)]
    public class AutoWasteSettings : NotifyPropertyChanged, ISettings, IAutoWasteSettings
    {
        public IEnumerable<SettingsType> Types
        {
            get { return new[] { SettingsType.AutoWaste }; }
        }

        /// <summary>
        /// Defaults to 100. Its setter applies no bounds, unlike the other numeric settings.
        /// </summary>
        private int m_MinFastWebModeSpeed_m_per_min = 100;

        [Obsolete]
        [DefaultValue(null)]
        [Browsable(false)]
        public bool? Enabled
        {
            get { return m_Enabled; }
            set
            {
                // A null input is ignored. true maps to AutoWasteMode.Enabled and false maps to
                // AutoWasteMode.Disabled. m_Enabled is then set back to null, so the getter keeps
                // returning null.
                if (value.HasValue)
                {
                    AutoWasteMode = value.Value ? AutoWasteMode.Enabled : AutoWasteMode.Disabled;
                    m_Enabled = default(bool?);
                }
            }
        }

        public int ActivationCount
        {
            get { return m_ActivationCount; }
            set
            {
                // The bounds given are 1 and Int32.MaxValue. The comparison uses the value after
                // limiting, so writing an out-of-range value that limits to the current value
                // raises no notification.
                value = AuxMath.LimitValue(value, 1, Int32.MaxValue);
                if (value != m_ActivationCount)
                {
                    m_ActivationCount = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool StoreSamples
        {
            get { return m_StoreSamples; }
            set { if (value != m_StoreSamples) { m_StoreSamples = value; NotifyPropertyChange(); } }
        }

        public int SampleDistance
        {
            get { return m_SampleDistance; }
            set
            {
                // The lower bound here is 2, not 1.
                value = AuxMath.LimitValue(value, 2, Int32.MaxValue);
                if (value != m_SampleDistance)
                {
                    m_SampleDistance = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// This is true for every mode except Disabled.
        /// </summary>
        public bool AutoWasteEnabled
        {
            get
            {
                return AutoWasteMode != AutoWasteMode.Disabled;
            }
        }

        public AutoWasteMode AutoWasteMode
        {
            get
            {
                return m_AutoWasteMode;
            }
            set
            {
                if (value != m_AutoWasteMode)
                {
                    // The old derived value is captured before the assignment. For example,
                    // switching between two modes that are both not Disabled notifies only
                    // AutoWasteMode, not AutoWasteEnabled.
                    bool old = AutoWasteEnabled;
                    m_AutoWasteMode = value;
                    NotifyPropertyChange();
                    if (old != AutoWasteEnabled)
                    {
                        NotifyPropertyChange("AutoWasteEnabled");
                    }
                }
            }
        }

        [Description("Skip inspection on as many repeats after each inspected repeat in waste mode")]
        public int SkipInspectionCount
        {
            get { return m_SkipInspectionCount; }
            set
            {
                // The bounds given are 1 and 20.
                value = AuxMath.LimitValue(value, 1, 20);
                if (value != m_SkipInspectionCount)
                {
                    m_SkipInspectionCount = value;
                    NotifyPropertyChange();
                }
            }
        }

        public int MinFastWebModeSpeed_m_per_min
        {
            get { return m_MinFastWebModeSpeed_m_per_min; }
            set
            {
                if (value != m_MinFastWebModeSpeed_m_per_min)
                {
                    m_MinFastWebModeSpeed_m_per_min = value;
                    NotifyPropertyChange();
                }
            }
        }
        /// <summary>
        /// These are the defaults used when nothing is deserialized: activation count 5, samples
        /// stored, sample distance 50, skip count 1.
        /// </summary>
        private int m_ActivationCount = 5;
        private bool m_StoreSamples = true;
        private bool? m_Enabled;
        private int m_SampleDistance = 50, m_SkipInspectionCount = 1;

        /// <summary>
        /// The default Enabled mode makes AutoWasteEnabled true for a new instance.
        /// </summary>
        private AutoWasteMode m_AutoWasteMode = AutoWasteMode.Enabled;
    }
}

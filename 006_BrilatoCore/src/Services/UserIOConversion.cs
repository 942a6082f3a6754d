/*
 * Converts lengths between millimetres or metres and the user's chosen units, inches or feet, and
 * formats them for display. Initialize fetches the user IO settings from the settings service and
 * subscribes to their changes. The change handler updates the cached metric flag and raises
 * UserFormatChanged only when the system of measurement actually switches.
 */
using System;
using System.ComponentModel;
using AuxiliaryFunctions.Convert;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core.Services
{
    public class UserIOConversion  : IUserIOConversionService
    {
        #region events
        public event Action UserFormatChanged = () => { };
        #endregion
        #region member
        /// <summary>
        /// Cached copy of the metric setting used by the conversions; it starts true and is
        /// refreshed by Initialize and by the change handler.
        /// </summary>
        bool currentlyMetric = true;
        private IUserIOSettings m_UserIOSettings;
        #endregion
        #region ctor
        public UserIOConversion()
        {
            this.Register();
        }
        #endregion
        #region event handler
        private void OnFormattingSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SystemOfMeasurement" || e.PropertyName == "Metric")
            {
                var nowMetric = this.Metric;
                if (currentlyMetric != nowMetric)
                {
                    currentlyMetric = nowMetric;
                    this.UserFormatChanged.Invoke();
                }
            }
        }
        #endregion

        #region prop
        public bool Initialized => m_UserIOSettings != null;

        /// <summary>
        /// Reads the live setting, so this property and the unit names need Initialize to have
        /// found the settings object.
        /// </summary>
        private bool Metric => m_UserIOSettings.SystemOfMeasurement == TubeContracts.Enums.SystemOfMeasurement.Metric;

        public ServiceType ServiceType => ServiceType.Format_UserIOConversion;

        public string UserUnitMM => this.Metric ? "mm" : "inch";
        public string UserUnitM => this.Metric ? "m" : "ft";
        #endregion
        #region methods
        public void Initialize()
        {
            // Returning early when already initialized keeps the change handler from being
            // attached twice.
            if (this.Initialized)
                return;
            m_UserIOSettings = ((ISettingsService)ServiceExtensions.Services[ServiceType.Configuration_SettingsService])?[SettingsType.UserIOSettings] as IUserIOSettings;
            if (this.Initialized)
            {
                currentlyMetric = this.Metric;
                m_UserIOSettings.PropertyChanged += this.OnFormattingSettingsChanged;
            }
        }

        public string MMToUser(double value, string format = null)
        {
            if (!currentlyMetric)
                value = Length.From_mm_To_inch(value);
            // Without a format, metric output shows one decimal and imperial output two, so 12.36
            // mm is shown as 12.4; the current culture sets the decimal separator.
            if (format == null)
                return value.ToString(this.Metric ? "0.0" : "0.00");
            else
                return string.Format(format, value);
        }
        public string MToUser(double value, string format = null)
        {
            if (!currentlyMetric)
                value = Length.From_m_To_ft(value);
            // Without a format, imperial lengths in feet are shown as whole numbers and metric
            // lengths with one decimal.
            if (format == null)
                return value.ToString(this.Metric ? "0.0" : "0");
            else
                return string.Format(format, value);
        }

        public double UserToMM(string textInput, double defaultValue)
        {
            // Text that fails to parse keeps the default, which is then converted as well, so the
            // default must be given in user units; with imperial units a default of 1 becomes the
            // millimetre value of one inch.
            if (Double.TryParse(textInput, out double value))
                defaultValue = value;
            if (!currentlyMetric)
                defaultValue = Length.From_inch_To_mm(defaultValue);
            return defaultValue;
        }
        public double UserToMM(double input)
        {
            if (!currentlyMetric)
                input = Length.From_inch_To_mm(input);
            return input;
        }
        public double UserToM(string textInput, double defaultValue)
        {
            if (Double.TryParse(textInput, out double value))
                defaultValue = value;
            if (!currentlyMetric)
                defaultValue = Length.From_ft_To_m(defaultValue);
            return defaultValue;
        }
        #endregion
    }
}

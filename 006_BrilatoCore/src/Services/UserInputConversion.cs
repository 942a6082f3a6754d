/*
 * Converts lengths between internal millimetres or metres and the user's chosen units, both to
 * text and from text; inches and feet apply when the setting is not metric. Conversions use a
 * metric flag that Initialize caches and GD.SystemProvider.UpdateUnitChangedEvent refreshes, while
 * the unit-name properties read the setting live. UserFormatChanged fires when the cached flag
 * flips.
 */
using System;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeSystem;
using AuxiliaryFunctions.Convert;
using AuxiliaryFunctions.Math.DoubleOperations;

namespace Brilato.Core.Services
{
    
    public class UserInputConversion: IUserInputConversionService
    {
        
        public UserInputConversion()
        {
            this.Register();
        }
        private bool initialized = false;
        public bool Initialized
        {
            get { return initialized; }
        }

        public event Action UserFormatChanged = () => { };

        /// <summary>
        /// Must run before conversions follow the setting; until then the cached flag stays true
        /// and every value is treated as metric. Each call adds another handler to the event.
        /// </summary>
        public void Initialize()
        {
            GD.SystemProvider.UpdateUnitChangedEvent += UserFormatSettingChanged;
            currentlyMetric = IsMetric();
            initialized = true;
        }
        private bool currentlyMetric = true;

        /// <summary>
        /// A missing GD.SystemSettings counts as metric.
        /// </summary>
        private static bool IsMetric()
        {
            return GD.SystemSettings == null || GD.SystemSettings.bMetric;
        }

        /// <summary>
        /// Raises UserFormatChanged only when the metric flag differs from the cached one, so unit
        /// notifications without a real change are ignored.
        /// </summary>
        private void UserFormatSettingChanged()
        {
            bool isMetricNow = IsMetric();
            if (currentlyMetric != isMetricNow)
            {
                currentlyMetric = isMetricNow;
                UserFormatChanged();
            }
        }


        public ServiceType ServiceType
        {
            get { return ServiceType.BrilatoCore; }
        }

        public string UserUnitMM
        {
            get { return IsMetric() ? "mm" : "inch"; }
        }
        public string UserUnitM
        {
            get { return IsMetric() ? "m" : "ft"; }
        }

        public string MMToUser(double value, string format = null)
        {
            if(currentlyMetric == false)
                value = AuxiliaryFunctions.Convert.Length.From_mm_To_inch(value);

            return format == null ? value.ToString() : string.Format(format, value);
        }
        public string MToUser(double value, string format = null)
        {
            if(currentlyMetric == false)
                value = AuxiliaryFunctions.Convert.Length.From_m_To_ft(value);

            return format == null ? value.ToString() : string.Format(format, value);
        }

        /// <summary>
        /// Parses with the current culture. On failure TryParse zeroes val, so the fallback is
        /// restored. In non-metric mode the fallback is converted from inches as well, so a default
        /// of 1 yields 25.4.
        /// </summary>
        public double UserToMM(string textInput, double defaultValue)
        {
            double val = defaultValue;
            if (!Double.TryParse(textInput, out val))
                val = defaultValue;
            if (currentlyMetric == false)
                val = AuxiliaryFunctions.Convert.Length.From_inch_To_mm(val);

            return val;

        }
        public double UserToM(string textInput, double defaultValue)
        {
            double val = defaultValue;
            if (!Double.TryParse(textInput, out val))
                val = defaultValue;
            if (currentlyMetric == false)
                val = AuxiliaryFunctions.Convert.Length.From_ft_To_m(val);

            return val;

        }
    }
}

/*
 * Keeps the red, green and blue light tolerances for one inspection setting. Each is held as a
 * fraction passed through AuxMath.LimitValue with bounds 0 and 1, and each defaults to 0.04. Gray
 * has no storage of its own and mirrors red.
 */
using System.Xml.Serialization;
using AuxiliaryFunctions;
using System.Runtime.CompilerServices;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;

namespace Brilato.Core.InspectionConfig
{
    public class nqLightInspectionSetting : nqBaseInspectionSetting, ILightInspectionSetting
    {
        private double m_LightToleranceRed = 0.04;
        public double LightToleranceRed
        {
            get { return m_LightToleranceRed; }
            set
            {
                // Limits the value before comparing, so an out-of-range assignment that limits to
                // the current value raises no notification.
                value = AuxMath.LimitValue(value, 0, 1);
                if (value != m_LightToleranceRed)
                {
                    m_LightToleranceRed = value;
                    NotifyPropertyChange(nameof(LightToleranceRed));
                    // Gray is read from red, so listeners of Gray must be told whenever red
                    // changes.
                    NotifyPropertyChange(nameof(LightToleranceGray));
                }
            }
        }

        private double m_LightToleranceGreen = 0.04;
        public double LightToleranceGreen
        {
            get { return m_LightToleranceGreen; }
            set
            {
                value = AuxMath.LimitValue(value, 0, 1);
                if (value != m_LightToleranceGreen)
                {
                    m_LightToleranceGreen = value;
                    NotifyPropertyChange(nameof(LightToleranceGreen));
                }
            }
        }

        private double m_LightToleranceBlue = 0.04;
        public double LightToleranceBlue
        {
            get { return m_LightToleranceBlue; }
            set
            {
                value = AuxMath.LimitValue(value, 0, 1);
                if (value != m_LightToleranceBlue)
                {
                    m_LightToleranceBlue = value;
                    NotifyPropertyChange(nameof(LightToleranceBlue));
                }
            }
        }

        /// <summary>
        /// Read-only mirror of red; no separate gray tolerance exists.
        /// </summary>
        public double LightToleranceGray { get { return LightToleranceRed; } }
    }

}

/*
 * Holds red, green and blue light tolerances for one inspection setting, each passed through
 * AuxMath.LimitValue with bounds 0 and 1 whenever it is assigned, plus a collection class that
 * fills the generic base settings container with this setting type.
 */
using AuxiliaryFunctions;

namespace Brilato.Core
{
    public class nqLightInspectionSettings : nqBaseInspectionSettings<nqLightInspectionSetting>
    {
    }

    public class nqLightInspectionSetting : nqBaseInspectionSetting
    {
        private double mLightToleranceRed = 0.04;
        private double mLightToleranceGreen = 0.04;
        private double mLightToleranceBlue = 0.04;

        public double LightToleranceRed
        {
            get
            {
                return mLightToleranceRed;
            }
            set
            {
                mLightToleranceRed = AuxiliaryFunctions.AuxMath.LimitValue(value, 0.0, 1);
            }
        }

        public double LightToleranceGreen
        {
            get
            {
                return mLightToleranceGreen;
            }
            set
            {
                mLightToleranceGreen = AuxiliaryFunctions.AuxMath.LimitValue(value, 0.0, 1);
            }
        }

        public double LightToleranceBlue
        {
            get
            {
                return mLightToleranceBlue;
            }
            set
            {
                mLightToleranceBlue = AuxiliaryFunctions.AuxMath.LimitValue(value, 0.0, 1);
            }
        }

        /// <summary>
        /// Gray has no field of its own and returns the red tolerance, so assigning
        /// LightToleranceRed also changes it.
        /// </summary>
        public double LightToleranceGray => LightToleranceRed;
    }
}

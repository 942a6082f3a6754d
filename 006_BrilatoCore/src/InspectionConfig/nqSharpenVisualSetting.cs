/*
 * Holds two sharpening parameters, an amount and a width. Each setter passes the incoming value
 * through AuxMath.LimitValue with a lower bound of zero before storing it, and raises a change
 * notification only when the stored value actually differs.
 */
using AuxiliaryFunctions;
using System.ComponentModel;

namespace Brilato.Core.InspectionConfig
{    
    public class nqSharpenVisualSetting : nqBaseInspectionSetting, ISharpenVisualSetting            
    {
                
        private double mAmount;
        /// <summary>
        /// Amount of sharpening, same as CenterBias.
        /// </summary>
        [Description("Amount of sharpening, same as CenterBias.")]
        public double Amount
        {
            get { return mAmount; }
            set
            {
                // The comparison below uses the limited value rather than the raw input, so an
                // input that limits to the current value raises no notification.
                value = AuxMath.LimitValue(value, 0, double.MaxValue);
                if (value != mAmount)
                {
                    mAmount = value;
                    NotifyPropertyChange(nameof(Amount));
                }
            }
        }

        private double mWidth;

        /// <summary>
        /// Width of sharpening effect.
        /// </summary>
        [Description("Width of sharpening effect.")]
        public double Width
        {
            get { return mWidth; }
            set
            {
                value = AuxMath.LimitValue(value, 0, double.MaxValue);
                if (value != mWidth)
                {
                    mWidth = value;
                    NotifyPropertyChange(nameof(Width));
                }
            }
        }

      

    }
}

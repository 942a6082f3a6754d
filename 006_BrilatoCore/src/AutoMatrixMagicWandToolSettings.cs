using AuxiliaryFunctions;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core
{
    /// <summary>
    /// Settings of the auto matrix magic wand tool.
    /// </summary>
    [StoreIn(StoreIn.CoreSettings)]
    public class AutoMatrixMagicWandToolSettings : NotifyPropertyChanged, ISettings
    {
        /// <summary>
        /// The magic wand range starts wide open, 0 to 255, unlike the auto matrix detection range
        /// of 10 to 240.
        /// </summary>
        private byte m_MaximumThresholdInGrayValues = 255;
        private int m_EpansionSizeInPixel;
        private int m_FillingHoleSizeInPixel;
        private byte m_MinimumThresholdInGrayValues;
        private byte m_ThresholdAsGrayValue = 20;

        #region Public Properties

        /// <summary>
        /// Gets or sets the dilation size in pixel, that defines how many pixel the auto-matrix area will be extended after being detected. If an even number greater than 0 is assigned, 
        /// the value will be incremented to the next higher odd value. If a negative number is assigned, a shrink operation will be performed.
        /// </summary>
        public int ExpansionSizeInPixel
        {
            get { return m_EpansionSizeInPixel; }
            set
            {
                // Negative values shrink the area instead of growing it; input is clamped to -99
                // through 99.
                value = AuxMath.LimitValue(value, -99, 99);

                if (value != m_EpansionSizeInPixel)
                {
                    m_EpansionSizeInPixel = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Gets or sets the size in pixel of the holes that will be closed in the auto-matrix area. If an even number greater than 0 is assigned, the value will be incremented to the next higher odd value.
        /// </summary>
        public int FillingHoleSizeInPixel
        {
            get { return m_FillingHoleSizeInPixel; }
            set
            {
                // Negative hole sizes make no sense, so the lower bound is 0; values above 99
                // become 99.
                value = AuxMath.LimitValue(value, 0, 99);

                if (value != m_FillingHoleSizeInPixel)
                {
                    m_FillingHoleSizeInPixel = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Allows the user to choose a maximum threshold value for the auto-matrix detection.
        /// </summary>
        public byte MaximumThresholdInGrayValues
        {
            get
            {
                return m_MaximumThresholdInGrayValues;
            }
            set
            {
                if (m_MaximumThresholdInGrayValues != value)
                {
                    m_MaximumThresholdInGrayValues = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Allows the user to choose a minimum threshold value for the auto-matrix detection.
        /// </summary>
        public byte MinimumThresholdInGrayValues
        {
            get
            {
                return m_MinimumThresholdInGrayValues;
            }
            set
            {
                if (m_MinimumThresholdInGrayValues != value)
                {
                    m_MinimumThresholdInGrayValues = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Allows the user to choose the threshold value for the auto-matrix detection as gray value ranging from the chosen 'MinimumThresholdInGrayValues' to the chosen 'MaximumThresholdInGrayValues'.
        /// </summary>
        public byte ThresholdAsGrayValue
        {
            get
            {
                return m_ThresholdAsGrayValue;
            }
            set
            {
                // The threshold is clamped to the current minimum and maximum only when assigned;
                // changing the bounds afterwards leaves an existing threshold untouched.
                value = AuxMath.LimitValue(value, m_MinimumThresholdInGrayValues, m_MaximumThresholdInGrayValues);

                if (value != m_ThresholdAsGrayValue)
                {
                    m_ThresholdAsGrayValue = value;
                    NotifyPropertyChange();
                }
            }
        }
        #endregion

        #region ISettings
        /// <summary>
        /// Accordingly to the settings type definition, these settings will be stored in 'Settings/MagicWand'.
        /// </summary>
        public IEnumerable<SettingsType> Types => new[] { SettingsType.CoreMagicWand };
        #endregion
    }
}

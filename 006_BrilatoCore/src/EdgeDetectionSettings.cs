/*
 * Holds tuning values for edge detection, stored with the machine settings and reported under
 * SI_DETECT_EDGES. Every setter stores the value and notifies only when it differs from the
 * current one. No setter limits or validates its input, so zero, negative or mismatched values are
 * kept as given. The defaults sit in the field initializers at the end of the class.
 */
using System.Collections.Generic;
using System.ComponentModel;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core
{
    /// <summary>
    /// StoreIn selects the machine settings store, not the application store.
    /// </summary>
    [StoreIn(StoreIn.MachineSettings)]
    public class EdgeDetectionSettings : NotifyPropertyChanged, ISettings
    {
        /// <summary>
        /// Stored as given. Nothing here checks that the size is positive or odd. The default is 5.
        /// </summary>
        [Description("Used by the 'original' and 'oprimized' methods: kernel size used by the Gaussian operation.")]
        public int GaussianMaskSize
        {
            get { return m_GaussianMaskSize; }
            set
            {
                if (value != m_GaussianMaskSize)
                {
                    m_GaussianMaskSize = value;
                    NotifyPropertyChange(nameof(GaussianMaskSize));
                }
            }
        }

        /// <summary>
        /// Floats are compared exactly. Nothing here keeps the minimum at or below the maximum, and
        /// both default to 7.
        /// </summary>
        [Description("Used by the 'original' and 'oprimized' methods: defines a maximum threshold for acceptable edges.")]
        public float MaxHysteresisThreshold
        {
            get { return m_MaxHysteresisThreshold; }
            set
            {
                if (value != m_MaxHysteresisThreshold)
                {
                    m_MaxHysteresisThreshold = value;
                    NotifyPropertyChange(nameof(MaxHysteresisThreshold));
                }
            }
        }

        [Description("Used by the 'original' and 'oprimized' methods: defines a minimum threshold for acceptable edges.")]
        public float MinHysteresisThreshold
        {
            get { return m_MinHysteresisThreshold; }
            set
            {
                if (value != m_MinHysteresisThreshold)
                {
                    m_MinHysteresisThreshold = value;
                    NotifyPropertyChange(nameof(MinHysteresisThreshold));
                }
            }
        }

        /// <summary>
        /// Defaults to 10 pixels.
        /// </summary>
        [Description("used by the 'fastest' method. it is defined in terms of pixels. Applies morphology operation to remove small edges and link close edges together.")]
        public int OtsuEdgeDilation
        {
            get { return m_OtsuEdgeDilation; }
            set
            {
                if (value != m_OtsuEdgeDilation)
                {
                    m_OtsuEdgeDilation = value;
                    NotifyPropertyChange(nameof(OtsuEdgeDilation));
                }
            }
        }

        /// <summary>
        /// Defaults to 0.7.
        /// </summary>
        [Description("used by the 'fastest' method. The automatically found threashold will be multiplied by this parameter for further adjustment.")]
        public float OtsuThresholdBias
        {
            get { return m_OtsuThresholdBias; }
            set
            {
                if (value != m_OtsuThresholdBias)
                {
                    m_OtsuThresholdBias = value;
                    NotifyPropertyChange(nameof(OtsuThresholdBias));
                }
            }
        }

        /// <summary>
        /// The field has no initializer, so the radius starts at 0.
        /// </summary>
        [Description("Is used by all Edge Detection modes. It defines extension radius (in both horizontal and vertical directions) of detected edges in terms of pixels.")]
        public int EdgeExtensionRadius
        {
            get { return m_EdgeExtensionRadius; }
            set
            {
                if (value != m_EdgeExtensionRadius)
                {
                    m_EdgeExtensionRadius = value;
                    NotifyPropertyChange(nameof(EdgeExtensionRadius));
                }
            }
        }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [Description("Used by the 'original' and 'oprimized' methods: Applies morphology operation to remove small edges and link close edges together. If 'true', the value 10 will be used otherwise the value 5.")]
        public bool PerformEdgeDilationTwice
        {
            get { return m_PerformEdgeDilationTwice; }
            set
            {
                if (value != m_PerformEdgeDilationTwice)
                {
                    m_PerformEdgeDilationTwice = value;
                    NotifyPropertyChange(nameof(PerformEdgeDilationTwice));
                }
            }
        }

        /// <summary>
        /// Defaults to 1.0.
        /// </summary>
        [Description("Used by the 'original' and 'oprimized' methods: Gaussian kernel standard deviation in horizontal and vertical directions.")]
        public float SigmaForGaussianKernel
        {
            get { return m_SigmaForGaussianKernel; }
            set
            {
                if (value != m_SigmaForGaussianKernel)
                {
                    m_SigmaForGaussianKernel = value;
                    NotifyPropertyChange(nameof(SigmaForGaussianKernel));
                }
            }
        }

        /// <summary>
        /// Builds a new one-element array on every read.
        /// </summary>
        public IEnumerable<SettingsType> Types
        {
            get
            {
                return new SettingsType[] { SettingsType.SI_DETECT_EDGES };
            }
        }

        /// <summary>
        /// These initializers provide the defaults listed above.
        /// </summary>
        private int m_EdgeExtensionRadius;
        private int m_GaussianMaskSize = 5;        
        private float m_MaxHysteresisThreshold = 7;
        private float m_MinHysteresisThreshold = 7;
        private int m_OtsuEdgeDilation = 10;
        private float m_OtsuThresholdBias = 0.7f;
        private bool m_PerformEdgeDilationTwice = true;
        private float m_SigmaForGaussianKernel = 1.0f;
    }
}

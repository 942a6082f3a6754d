using System;
using System.Linq;
using Native;

namespace Brilato.Core.ImageTransfer
{
    /// <summary>
    /// Gateway for copying stripes from a ring buffer to DMA buffers
    /// </summary>
    public class CopyStripeContext
    {
        private readonly CopyStripeParameters m_copyStripeParameters;
        private ICopyStripeStrategy m_strategy;

        /// <summary>
        /// The parameters call back with a fresh getSaturation() value each time a setting changes
        /// the strategy choice.
        /// </summary>
        public CopyStripeContext(Func<double> getSaturation)
        {
            this.m_copyStripeParameters = new CopyStripeParameters(() => UpdateStrategy(getSaturation()));
        }

        public double Saturation
        {
            get => this.m_copyStripeParameters.Saturation;
            // Narrowed to float, which is the type the native copy routines take.
            set => this.m_copyStripeParameters.Saturation = (float)value;
        }

        /// <summary>
        /// Copies stripes from input buffer to multiple dma buffers
        /// </summary>
        /// <param name="ringBuffer">buffer array with undistorted part of image</param>
        /// <param name="topLines">top lines of images</param>
        /// <param name="dmaBuffers">dma buffers</param>
        /// <param name="stripeWidths">Width of the stripes. If null, stripeWidth is taken from inspection config</param>
        public void CopyStripe(
            ExclusiveNativeSnapshotBuffer ringBuffer,
            long[] topLines,
            IntPtr[] dmaBuffers,
            int[] stripeWidths
        )
        {
            // m_strategy is assigned only in UpdateStrategy, so that method must run before the
            // first copy.
            this.m_strategy.Copy(
                ringBuffer,
                topLines,
                dmaBuffers,
                stripeWidths,
                m_copyStripeParameters
            );
        }

        /// <summary>
        /// Every setting change rebuilds the strategy, and the chosen strategy reads its parameters
        /// at copy time.
        /// </summary>
        public void UpdateStrategy(double saturation)
        {
            this.Saturation = saturation;

            // first check direct debayering case since it is independent from useVision and grayscale camera
            if (m_copyStripeParameters.UseDirectDebayering) {
                if (m_copyStripeParameters.UseWhiteBalance) {
                    m_strategy = new CopyStripeVisionDemosaicingWithWhiteBalance();
                } else {
                    m_strategy = new CopyStripeVisionDemosaicing();
                }
                return;
            }

            // other cases are either using the Vision path or not
            if (m_copyStripeParameters.UseWhiteBalance)  {
                if (m_copyStripeParameters.UseVision) {
                    // IsGrayScaleCamera is static, so it applies to every context, and changing it
                    // does not trigger an update by itself.
                    if (CopyStripeParameters.IsGrayScaleCamera) {
                        m_strategy = new CopyStripeVisionGray2BGRAWithWhiteBalance();
                    } else {
                        m_strategy = new CopyStripeVisionWithWhiteBalance();
                    }
                } else {
                    m_strategy = new CopyStripeWithWhiteBalance();
                }
            }
            else {
                 if (m_copyStripeParameters.UseVision)   {
                    if (CopyStripeParameters.IsGrayScaleCamera) {
                        m_strategy = new CopyStripeVisionGray2BGRA();
                    } else {
                        m_strategy = new CopyStripeVision();
                    }
                } else  {
                    m_strategy = new CopyStripeSimple();
                }
            }
        }
    }
}

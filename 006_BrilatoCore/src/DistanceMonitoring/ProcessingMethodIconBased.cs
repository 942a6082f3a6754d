/*
 * Measures a distance by icon-based registration. The reference and live image parts inside an ROI
 * are upsampled into two buffers allocated once in the constructor, and the shared
 * IconBasedMeasurement instance compares them. ProcessReference only fills the reference buffer.
 * ProcessLive uses both buffers, stores the distance and the registration result, and maps that
 * result to a failure code. Both buffers are also handed out through the parameters object and
 * remain allocated until Dispose.
 */
using Brilato.Core.ImageProcessing;
using System;
using System.Collections.Generic;
using System.Drawing;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection.Features.Measurement;
using JalbeNix.ServiceRegistry;
using Image = Brilato.Core.ImageProcessing.Image;

namespace Brilato.Core.DistanceMonitoring
{
    public class ProcessingMethodIconBased : IProcessingMethod, IDisposable
    {
        /// <summary>
        /// Used as both the width and the height of the search size passed for the upsampled stage.
        /// </summary>
        private const int UpsampleSearchSizeInPixel = 1;
        private readonly IconBasedMeasurement measurement = IconBasedMeasurement.Instance;
        private Rectangle roi;
        private IconBasedMeasurementResult iconBasedResult;
        private Image referenceUpsampleImage, liveUpsampleImage;  // buffer for reference/live image
        private bool disposed = false;
        private Point upsampleScaleRate;
        /// <summary>
        /// The upsampling scales from these settings size the buffers in the constructor and are
        /// read again on every process call.
        /// </summary>
        private IDistanceMonitoringSettings settings = (ServiceExtensions.Settings[SettingsType.DistanceMonitoring]) as IDistanceMonitoringSettings;

        public ProcessingMethodIconBased(Rectangle roi)
        {
            this.roi = roi;

            // Actually the size of the upsample image reference/live image
            // Not the step size of sliding windows
            upsampleScaleRate = new Point(settings.IconBasedUpSamplingScaleX, settings.IconBasedUpSamplingScaleY);

            // The live part is one pixel larger than the ROI on every side. For example, a 20×10
            // ROI gives a 22×12 region, so at scale 4×4 the live buffer is 88×48 while the
            // reference buffer is 80×40.
            Rectangle reticleROI = new Rectangle(roi.Left - 1, roi.Top - 1, roi.Width + 2, roi.Height + 2);
            int refWidth = roi.Width * upsampleScaleRate.X, refHeight = roi.Height * upsampleScaleRate.Y;
            referenceUpsampleImage = new Image(refWidth, refHeight, true, "referenceUpsample", false, false);

            int liveWidth = reticleROI.Width * upsampleScaleRate.X, liveHeight = reticleROI.Height * upsampleScaleRate.Y;
            liveUpsampleImage = new Image(liveWidth, liveHeight, true, "liveUpsample", false, false);
        }

        private static Size UpsampleSearchSize => new Size(UpsampleSearchSizeInPixel, UpsampleSearchSizeInPixel);

        public double DistanceMeasured { get; private set; }

        public bool ProcessLive(ProcessingMethodParameters p, out MeasurementFailure result)
        {
            // p only receives references to the buffers; this object still owns them and disposes
            // them.
            p.ReferenceImagePartUpsampled = referenceUpsampleImage;
            p.LiveImagePartUpsampled = liveUpsampleImage;
            DistanceMeasured = measurement.ProcessLiveRegistration(p.ReferenceImage, p.LiveImage, referenceUpsampleImage, liveUpsampleImage, roi, p.SearchSize, UpsampleSearchSize, settings.IconBasedUpSamplingScaleX, settings.IconBasedUpSamplingScaleY, p.isVertical, p.MinimumRegistrationQuality, ref iconBasedResult);
            result = ResolveResult(iconBasedResult);
            // Always returns true, so failures are reported only through result.
            return true;
        }

        public bool ProcessReference(ProcessingMethodParameters p, out MeasurementFailure result)
        {
            p.ReferenceImagePartUpsampled = referenceUpsampleImage;
            // Fills only the reference buffer and leaves DistanceMeasured unchanged.
            IconBasedMeasurement.UpsamplingFromBuffer(p.ReferenceImage, roi, p.ReferenceImagePartUpsampled, settings.IconBasedUpSamplingScaleX, settings.IconBasedUpSamplingScaleY);
            result = MeasurementFailure.NoFailure;
            return true;
        }

        // for disposing images after reference creation
        public void Dispose()
        {
            // The flag makes any second call do nothing, including a call from the finalizer after
            // an explicit Dispose.
            if (disposed)
            {
                return;
            }

            disposed = true;

            if (liveUpsampleImage != null)
            {
                liveUpsampleImage.Dispose();
            }

            if (referenceUpsampleImage != null)
            {
                referenceUpsampleImage.Dispose();
            }
        }

        ~ProcessingMethodIconBased()
        {
            Dispose();
        }

        public IconBasedMeasurementResult Result => iconBasedResult;
        private static MeasurementFailure ResolveResult(IconBasedMeasurementResult result)
        {
            // The offset check comes first, so a failed offset gives IconBasedRegistrationFailed
            // whatever the quality. With the offset OK, quality decides between NoFailure and
            // IconBasedRegistrationQualityFailed.
            if (result.RegistrationOffsetOK)
            {
                return result.RegistrationQualityOK
                    ? MeasurementFailure.NoFailure
                    : MeasurementFailure.IconBasedRegistrationQualityFailed;
            }
            return MeasurementFailure.IconBasedRegistrationFailed;
        }
    }
}

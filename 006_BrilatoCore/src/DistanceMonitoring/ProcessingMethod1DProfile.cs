/*
 * Measures a distance from gray-value profiles taken along a rectangle, either vertically or
 * horizontally. One profile serves the live image and, unless the object is built live-only, a
 * second serves the reference image. Each Process call runs its profile and stores the best edge's
 * distance in DistanceMeasured, or NaN when no edge was found. Live processing also receives the
 * reference profile, which is null in the live-only case.
 */
#nullable enable
using Microsoft.Win32;
using Brilato.Core.GrayValueProfile;
using Brilato.Core.ImageProcessing;
using JalbeNix.ServiceRegistry;
using System.Drawing;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection.Features.Measurement;

namespace Brilato.Core.DistanceMonitoring
{
    public class ProcessingMethod1DProfile : IProcessingMethod
    {
        private readonly GrayValueProfile1D profileLiveImage;
        public GrayValueProfile1D ReferenceImageProfile { get; }
        /// <summary>
        /// Fetched once per instance from the service registry. The as cast gives null if the
        /// registered object does not implement the interface.
        /// </summary>
        private IDistanceMonitoringSettings settings = ((ServiceExtensions.Settings[SettingsType.DistanceMonitoring])) as IDistanceMonitoringSettings;

        public double DistanceMeasured { get; private set; } = double.NaN;

        public ProcessingMethod1DProfile(Rectangle rect, bool isVertical, bool liveOnly = false)
        {
            profileLiveImage = CreateProfile(rect, isVertical);
            if (!liveOnly)
            {
                ReferenceImageProfile = CreateProfile(rect, isVertical);
            }
        }

        public bool ProcessLive(ProcessingMethodParameters p, out MeasurementFailure result)
        {
            result = ProcessProfile(true, p);
            var success = result == MeasurementFailure.NoFailure;
            // NaN marks a failed measurement, so a stale distance is never kept.
            DistanceMeasured = success ? profileLiveImage.BestEdge.Distance:double.NaN;
            return success;
        }

        public bool ProcessReference(ProcessingMethodParameters p, out MeasurementFailure result)
        {
            // After live-only construction ReferenceImageProfile is null, and this call throws
            // NullReferenceException.
            result = ProcessProfile(false, p);
            var success = result == MeasurementFailure.NoFailure;
            DistanceMeasured = success ? ReferenceImageProfile.BestEdge.Distance : double.NaN;
            return success;
        }

        private MeasurementFailure ProcessProfile(bool isLive, ProcessingMethodParameters p)
        {
            GrayValueProfile1D profile = isLive ? profileLiveImage : ReferenceImageProfile;
            // Only the live pass hands over the partner flag, the ROI and the reference profile;
            // the reference pass always passes false as the partner flag.
            if (isLive)
            {
                profileLiveImage.Process(p.LiveImage, settings, p.EdgeBasedEvaluationMode, p.EdgeBasedEdgeThreshold, p.ZoneID, p.IsPartner, liveRoi: p.Roi, referenceProfile: this.ReferenceImageProfile);
            }
            else
            {
                ReferenceImageProfile.Process(p.ReferenceImage, settings, p.EdgeBasedEvaluationMode, p.EdgeBasedEdgeThreshold, p.ZoneID, false);
            }
            // A missing edge is reported by role: partner zones get FailureOnlyPartner and the
            // others get FailureOnlyLabel. In the reference pass the choice still follows
            // p.IsPartner.
            if (profile.BestEdge == null)
            {
                return p.IsPartner ? MeasurementFailure.FailureOnlyPartner : MeasurementFailure.FailureOnlyLabel;
            }
            return MeasurementFailure.NoFailure;
        }

        private static GrayValueProfile1D CreateProfile(Rectangle rect, bool isVertical)
        {
            // The cast to the base type gives the conditional expression a common type.
            return isVertical
                ? new GrayValueProfile1DVertical(rect)
                : (GrayValueProfile1D) new GrayValueProfile1DHorizontal(rect);
        }
    }
}

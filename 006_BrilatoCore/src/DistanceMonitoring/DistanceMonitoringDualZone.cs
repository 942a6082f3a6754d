/*
 * Measures a zone whose result is the distance between two features: one found in the zone's own
 * ROI and one in a partner zone object's ROI, both on the same live image. The main zone's
 * constructor creates or borrows the partner and links the two both ways. DoMeasure processes its
 * own profile, then the partner's unless the partner has already measured in this call, and turns
 * the two positions into a signed millimetre difference. ResetHasMeasured spreads from the main
 * zone to its partner but not back.
 */
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.Features;

namespace Brilato.Core.DistanceMonitoring
{
    public class DistanceMonitoringDualZone : DistanceMonitoringZone
    {
        private bool skipReset = false;
        private IconBasedMeasurementResult? lastPartnerResult;

        public DistanceMonitoringDualZone(
            MeasurementData measurementData,
            IExclusiveNativeBuffer referenceImage,
            bool rotate,
            DistanceMonitoringDualZone existingPartner)
            : base(measurementData, referenceImage, rotate)
        {
            // If an existing zone shares the parent, its partner object is taken over and
            // repointed to this zone. Otherwise a new partner is built from this zone and receives
            // this zone's result as resultOfMaster.
            partner = existingPartner?.partner ?? new DistanceMonitoringDualZone(this, referenceImage, rotate, result);
            var dualPartner = partner as DistanceMonitoringDualZone;
            // Stops the partner from resetting back to this zone; without it, A resetting P and P
            // resetting A would recurse forever.
            dualPartner.skipReset = true;
            dualPartner.partner = this;
        }

        public DistanceMonitoringDualZone(
            DistanceMonitoringDualZone partner,
            IExclusiveNativeBuffer referenceImage,
            bool rotate,
            MeasurementResult resultOfMaster)
            : base(partner, referenceImage, rotate, resultOfMaster)
        {
        }

        public override MeasurementResult DoMeasure(IExclusiveNativeBuffer liveImage, int registrationX, double resolution, double repeatHeightMM)
        {
            stopWatchMeasure.Restart();
            // The stopwatch covers this processing and, below, the partner's, since it is
            // restarted here but only started again later.
            bool isSuccess = ProcessProfile(liveImage, false, measurementData, GetRoiForLiveImage(registrationX, liveImage), resolution);
            stopWatchMeasure.Stop();

            var calculatedResult = result;
            if (isSuccess)
            {
                result.MeasuredDistance = processingMethod.DistanceMeasured;

                var dualPartner = (DistanceMonitoringDualZone)partner;
                // When the partner has already measured, only its last icon-based result is copied
                // and no difference is computed. The returned result is then this zone's own
                // result.
                if (dualPartner.hasMeasured)
                {
                    if (lastPartnerResult.HasValue)
                    {
                        result.IconBasedMeasurementResultOfPartner = lastPartnerResult.Value;
                    }
                }
                else
                {
                    stopWatchMeasure.Start();
                    // The partner processes with the flag set to true, with this zone's
                    // measurement data, and with its own ROI at the same registration offset.
                    if (!dualPartner.ProcessProfile(liveImage, true, measurementData, partner.GetRoiForLiveImage(registrationX, liveImage), resolution))
                    {
                        stopWatchMeasure.Stop();

                        measurementData.SetResult(result.Failed, result.ToDisplayString(IsRepeatLengthMonitor));
                        result.CreateCsvString(measurementData.Id);
                        // A failed partner run clears the cached partner result, so a later call
                        // cannot copy stale data.
                        lastPartnerResult = null;
                        return calculatedResult;
                    }
                    stopWatchMeasure.Stop();

                    if (dualPartner.iconBasedProcessing != null)
                    {
                        lastPartnerResult = dualPartner.iconBasedProcessing.Result;
                    }

                    double partnerDistance = dualPartner.processingMethod.DistanceMeasured;

                    ProcessResultAfterSuccess(processingMethod.DistanceMeasured, partnerDistance, resolution);
                    calculatedResult = GetFinalResult();
                }
            }
            else
            {
                measurementData.SetResult(result.Failed, result.ToDisplayString(false));
                result.CreateCsvString(measurementData.Id);
            }

            return calculatedResult;
        }

        public override void ResetHasMeasured()
        {
            base.ResetHasMeasured();

            if (!skipReset)
                partner.ResetHasMeasured();
        }

        private void ProcessResultAfterSuccess(double distance, double partnerDistance, double resolution)
        {
            // The sign follows geometry: the distance of whichever zone lies further down
            // (vertical) or right (horizontal), minus the other's. Example: vertical, partner top
            // 100, own top 400, distances 250 and 240 give 10, which times a resolution of 0.1
            // gives 1.0.
            double distTmp = measurementData.IsVertical
                ? partner.Roi.Top < roi.Top ? distance - partnerDistance : partnerDistance - distance
                : partner.Roi.Left < roi.Left ? distance - partnerDistance : partnerDistance - distance;

            result.SetDifferenceInMillimeter(distTmp * resolution);
        }
    }
}

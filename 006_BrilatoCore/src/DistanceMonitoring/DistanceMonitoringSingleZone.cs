/*
 * Measures a zone against itself across repeats. Each successful DoMeasure compares the measured
 * distance with the one stored from the previous call, so the result is the change between
 * consecutive measured repeats. The first success after construction or after a failure only
 * stores its distance and reports Ok with "---". ReMeasureFirstRun saves that stored state and
 * ReMeasureFinalRun restores it, so the two must be called as a pair, first before final.
 */
using Native;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using Brilato.Core.SystemSettings;
using System.Windows.Forms;
using TubeContracts.Inspection.Features;
using System.Drawing;
using TubeContracts.Enums;
using Emgu.CV;

namespace Brilato.Core.DistanceMonitoring
{
    public class DistanceMonitoringSingleZone : DistanceMonitoringZone
    {
        /// <summary>
        /// NaN marks "no earlier distance"; it is the starting value and is set again after a
        /// failure.
        /// </summary>
        private double m_previousDistance = double.NaN;
        private long m_previousTopLine;

        public DistanceMonitoringSingleZone(MeasurementData measurementData, IExclusiveNativeBuffer referenceImage, bool rotate)
            : base(measurementData, referenceImage, rotate)
        {
            Init(0, referenceImage, rotate);
        }

        private double m_previousDistanceSaveForReMeasure;
        private long m_previousTopLineSaveForReMeasure;

        public override void ReMeasureFirstRun(ExclusiveNativeBuffer liveImage, int registrationX, double resolution, double repeatHeightMM)
        {
            // Saved before the first run overwrites these values, and put back by
            // ReMeasureFinalRun.
            m_previousDistanceSaveForReMeasure = m_previousDistance;
            m_previousTopLineSaveForReMeasure = m_previousTopLine;
            base.ReMeasureFirstRun(liveImage, registrationX, resolution, repeatHeightMM);
        }
        public override MeasurementResult ReMeasureFinalRun(ExclusiveNativeBuffer liveImage, int registrationX, double resolution, double repeatHeightMM)
        {
            result = base.ReMeasureFinalRun(liveImage, registrationX, resolution, repeatHeightMM);

            // reset register value for next completed pass, to not interfer with successive measurements on the next completed pass on the first
            m_previousDistance = m_previousDistanceSaveForReMeasure;
            m_previousTopLine = m_previousTopLineSaveForReMeasure;

            return result;
        }

        public override MeasurementResult DoMeasure(IExclusiveNativeBuffer liveImage, int registrationX, double resolution, double repeatHeightMM)
        {
            stopWatchMeasure.Restart();
            bool isSuccess = ProcessProfile(liveImage, false, measurementData, GetRoiForLiveImage(registrationX, liveImage), resolution);
            stopWatchMeasure.Stop();

            var calculatedResult = result;
            if (isSuccess)
            {
                result.MeasuredDistance = processingMethod.DistanceMeasured;
                // No earlier distance exists, so no difference can be formed and this repeat only
                // seeds the comparison.
                if (double.IsNaN(m_previousDistance))
                {
                    result.MeasurementError = MeasurementFailure.Ok;
                    measurementData.SetResult(false, "---");
                    result.CreateCsvString(measurementData.Id);

                }
                else
                {
                    long currentTopLine = liveImage.TopLine;
                    // The live buffer is circular, so a top line below the stored one means the
                    // row counter wrapped. Adding CircularRowsMask keeps the current line ahead of
                    // the previous one.
                    if (currentTopLine < m_previousTopLine)
                        currentTopLine += liveImage.CircularRowsMask;

                    double distTmp = result.MeasuredDistance;
                    double prevDistTmp = m_previousDistance;
                    double currentRepeatHeight = 0;
                    // Only vertical zones add the buffer top lines, turning both distances into
                    // absolute row positions, and only they pass the repeat height; horizontal
                    // zones use raw distances and 0. Example: previous top 1000 with distance 50
                    // and current top 3000 with distance 60 give 3060 − 1050 = 2010, times the
                    // resolution.
                    if (measurementData.IsVertical)
                    {
                        distTmp += currentTopLine;
                        prevDistTmp += m_previousTopLine;
                        currentRepeatHeight = repeatHeightMM;
                    }

                    ProcessResultAfterSuccess(distTmp, prevDistTmp, resolution, currentRepeatHeight);
                    calculatedResult = GetFinalResult();
                }
            }
            else
            {
                measurementData.SetResult(result.Failed, result.ToDisplayString(false));
                // Cleared so the next repeat has nothing to compare with.
                m_previousDistance = double.NaN;
                result.CreateCsvString(measurementData.Id);
            }

            // Stored only on success; after a failure the cleared value is kept.
            if (isSuccess)
                m_previousDistance = result.MeasuredDistance;
            // The top line is stored after every call, on success or failure.
            m_previousTopLine = liveImage.TopLine;

            return calculatedResult;
        }

        private void ProcessResultAfterSuccess(double distance, double partnerDistance, double resolution, double repeatHeightMM)
        {
            // Only error codes below LaneFindingFailed in enum order get a difference; higher
            // codes leave it untouched.
            if (result.MeasurementError < MeasurementFailure.LaneFindingFailed)
                result.SetDifferenceInMillimeter((distance - partnerDistance) * resolution, repeatHeightMM);
        }
    }
}

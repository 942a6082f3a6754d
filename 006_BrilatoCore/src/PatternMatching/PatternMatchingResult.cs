/*
 * Carries the outcome of a pattern search (best shift, quality) together with timing fields that
 * callers fill in. It derives failure and average time from those values and renders them as a
 * multi-line report.
 */
using System.Text;
using TubeContracts.Inspection;

namespace Brilato.Core.PatternMatching
{
    public class PatternMatchingResult : IExecutionResult
    {
        public PatternMatchingResult()
        {
        }
        /// <summary>
        /// Shifts arrive as integers but are stored in double properties.
        /// </summary>
        public PatternMatchingResult(int bestX, int bestY, double quality)
        {
            BestMatchX = bestX;
            BestMatchY = bestY;
            Quality = quality;
        }

        public double BestMatchX
        {
            get; private set;
        }
        public double BestMatchY
        {
            get; private set;
        }
        public double Quality
        {
            get; private set;
        }

        #region IExecutionResult members
        public bool HasFailed
        {
            get
            {
                // The parameterless constructor leaves Quality at 0, so such a result counts as
                // failed, as does a search whose best score hit the maximum.
                return (Quality <= 0);
            }
        }
        public int Iterations { get; set; }
        public System.TimeSpan TotalExecutionTime { get; set; }
        public string FailureMessage { get; set; }

        public System.TimeSpan AverageExecutionTime
        {
            get
            {
                // Integer tick division, so Iterations of 0 throws DivideByZeroException;
                // ToFormattedString checks for that first.
                return System.TimeSpan.FromTicks(TotalExecutionTime.Ticks / Iterations);
            }
        }

        public string ToFormattedString()
        {
            StringBuilder text;
            // A stored failure message replaces the generic headline only when the result has
            // failed; on success it is ignored.
            if (HasFailed && !string.IsNullOrEmpty(FailureMessage))
            {
                text = new StringBuilder(FailureMessage);
            }
            else
            {
                text = new StringBuilder(HasFailed ? "Pattern search failed!" : "Pattern search was successfull!");
            }
            text.AppendLine();
            text.AppendFormat("Quality: {0}", Quality.ToString("N3"));
            text.AppendLine();
            text.AppendFormat("Best X: {0}, Best Y: {1}", BestMatchX.ToString("N3"), BestMatchY.ToString("N3"));
            text.AppendLine();
            // Reports zero instead of dividing when no iterations were recorded.
            System.TimeSpan average = Iterations == 0 ? System.TimeSpan.Zero : AverageExecutionTime;
            text.AppendFormat("Average: {0} ms, Total: {1} ms", average.TotalMilliseconds.ToString("N2"), TotalExecutionTime.TotalMilliseconds.ToString("N2"));
            return text.ToString();
        }
        #endregion
    }
}

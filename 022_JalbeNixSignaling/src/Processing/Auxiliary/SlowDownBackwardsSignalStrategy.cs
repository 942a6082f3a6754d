/*
 * Configures the shared backwards-distance signal logic for slowing down. The pin ramp spans the
 * slow-down distance, and processing begins the slow-down and final-stop distances behind the
 * position.
 */
using JalbeNix.Signaling.Factory;
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.IO;

using NLog;

using TubeContracts.Enums;

namespace JalbeNix.Signaling.Processing.Auxiliary
{
    class SlowDownBackwardsSignalStrategy : BaseBackwardsDistanceSignalStrategy
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        protected internal override double TargetDistance
        {
            get { return Settings.DistanceToTargetRepeats; }
        }

        /// <summary>
        /// For example, a slow-down distance of 20 and a final-stop distance of 5 give -25, while
        /// the final-stop strategy alone uses -5.
        /// </summary>
        protected internal override double ProcessingDistance
        {
            get { return -(Settings.SlowDownDistanceRepeats + Settings.FinalStopDistanceRepeats); }
        }

        protected override double DurationDistance
        {
            get { return Settings.SlowDownDistanceRepeats; }
        }

        public SlowDownBackwardsSignalStrategy(SignalTypes types, ISignalQueue queue, IIOStrategy pin)
            : base(types, queue, pin) { }

        public override Logger Log
        {
            get { return log; }
        }
    }
}

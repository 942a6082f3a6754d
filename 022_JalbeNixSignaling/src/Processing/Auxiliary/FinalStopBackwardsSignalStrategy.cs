/*
 * Configures the shared backwards-distance signal logic for the final stop. The pin ramp spans the
 * signal duration, and processing begins the final-stop distance behind the position.
 */
using JalbeNix.Signaling.Factory;
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.IO;

using NLog;

using TubeContracts.Enums;

namespace JalbeNix.Signaling.Processing.Auxiliary
{
    class FinalStopBackwardsSignalStrategy : BaseBackwardsDistanceSignalStrategy
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        protected internal override double TargetDistance
        {
            get { return Settings.DistanceToTargetRepeats; }
        }

        /// <summary>
        /// The value is negative so processing starts behind the current position. The slow-down
        /// strategy extends this same value by its own distance.
        /// </summary>
        protected internal override double ProcessingDistance
        {
            get { return -Settings.FinalStopDistanceRepeats; }
        }

        protected override double DurationDistance
        {
            get { return Settings.SignalDurationRepeats; }
        }

        public FinalStopBackwardsSignalStrategy(SignalTypes types, ISignalQueue queue, IIOStrategy pin)
            : base(types, queue, pin) { }

        public override Logger Log
        {
            get { return log; }
        }
    }
}

/*
 * Drives a pin as the position approaches a signal's stop position, with subclasses supplying only
 * the three distances. Each ProcessSignals call resets the pin when there are no signals or when
 * an unconsumed signal is beyond the look-ahead or within a line height of its stop. Otherwise it
 * sets a ramp from 1 down to 0 that ends at the first signal's stop.
 */
using JalbeNix.Signaling.Factory;
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.IO;
using JalbeNix.Signaling.Signals;


using TubeContracts.Enums;

namespace JalbeNix.Signaling.Processing
{
    abstract class BaseBackwardsDistanceSignalStrategy : BaseSignalStrategy
    {
        protected internal abstract double ProcessingDistance { get; }

        protected internal abstract double TargetDistance { get; }

        protected abstract double DurationDistance { get; }

        public sealed override double TargetDistanceRepeats
        {
            get { return TargetDistance + Settings.LineHeightRepeats; }
        }

        public sealed override double ProcessingDistanceRepeats
        {
            get { return ProcessingDistance; }
        }

        protected internal override double LookAheadRepeats => DurationDistance;

        public BaseBackwardsDistanceSignalStrategy(SignalTypes types, ISignalQueue queue, IIOStrategy pin)
            : base(types, queue, pin) { }

        public override void ProcessSignals(double currentPosition, InspectionSignal[] signals)
        {
            if (signals.Length == 0)
            {
                Pin.Reset();

                return;
            }

            ConsumeDuplicates(signals);

            bool reset = false;
            double duration = DurationDistance;
            // The offset widens the duration window by one line height. Because the loop runs
            // downward, startOffset ends at the lowest index whose stop is within a line height of
            // the position.
            double offset = duration + Settings.LineHeightRepeats;
            int startOffset = 0;

            for (int i = signals.Length - 1; i >= 0; i--)
            {
                InspectionSignal signal = signals[i];

                // With line height 2, duration 10 and position 50, a stop at 70 gives 70 - 12 =
                // 58, which is above 50, so that signal is consumed and the pin is reset.
                if (!WasConsumed(signal) && signal.StopPosition - offset > currentPosition)
                {
                    SetConsumed(signal);
                    reset = true;
                }

                if (!WasConsumed(signal) && signal.StopPosition - Settings.LineHeightRepeats < currentPosition)
                {
                    reset = true;
                    startOffset = i;
                }

                // Every signal whose index is below the lowest near-stop signal found so far is
                // marked as consumed.
                if (i < startOffset)
                {
                    SetConsumed(signal);
                }
            }

            if (reset)
            {
                Pin.Reset();

                return;
            }

            InspectionSignal target = signals[0];

            // With duration 10, stop 100 and position 95, the value is 1 - (95 - 90) / 10 = 0.5.
            // It is 1 at position 90 and 0 at position 100.
            Pin.Set(1 - (currentPosition - (target.StopPosition - duration)) / duration, target);
        }

        internal override string AttributesValues
        {
            get { return string.Format("DurationDistance: {0:0.0}, TargetDistance: {1:0.0}, ProcessingDistance: {2:0.0}, {3}", DurationDistance, TargetDistance, ProcessingDistance, base.AttributesValues); }
        }
    }
}

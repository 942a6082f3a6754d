/*
 * Drives the reverse stop for the context's StopSignal as positions arrive with each batch. Every
 * call holds the reverse pin at 0 and runs the slow-down phase until it reports done; with
 * PharmaAccelerateOnReverse off, that phase only holds the slow-down pin at 0. It then runs the
 * final-stop phase. When the final stop completes or the machine stops, queued signals are marked
 * consumed and the context returns to WaitForFirstDefectState. Without a StopSignal the context
 * moves to ErrorState.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling.Queue;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using JalbeNix.Signaling.Processing.PharmaReverse.Auxiliary;
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.IO;
using JalbeNix.Signaling.Signals;


namespace JalbeNix.Signaling.Processing.PharmaReverse
{
    internal class StopBackwardsState : IPharmaReverseStrategyState
    {
        /// <summary>
        /// NaN means the phase has not reached the signal yet. Each handler freezes its distance on
        /// the first call that does, so later settings changes don't shift a running ramp. Both are
        /// cleared on entry.
        /// </summary>
        private double m_FrozenFinalStopProcessingDistanceRepeats;
        private double m_FrozenSlowDownProcessingDistanceRepeats;
        private PharmaReverseStrategy m_context;
        private ISignalQueueSettings m_settings = ((ISettingsService)ServiceExtensions.Services<IServiceAccessor>(ServiceType.SettingsService))[SettingsType.Queue] as ISignalQueueSettings;
        private IPlacementSettings m_placementSettings = ServiceExtensions.Settings<IPlacementSettings>(SettingsType.Placement);
        private SignalOutputContext m_SignalOutput = ServiceExtensions.Services<IServiceAccessor>(ServiceType.SignalOutputContext) as SignalOutputContext;
        /// <summary>
        /// Latched once HandleSlowDown completes, which skips the slow-down phase for the rest of
        /// this stop. With acceleration off it never latches, so the slow-down pin is set at 0 on
        /// every batch.
        /// </summary>
        private bool m_slowDownDone;
        private NullSignal m_nullSignal = new NullSignal();

        public StopBackwardsState(PharmaReverseStrategy context)
        {
            m_context = context;

        }

        public void EnterState()
        {
            m_slowDownDone = false;
            m_FrozenFinalStopProcessingDistanceRepeats = m_FrozenSlowDownProcessingDistanceRepeats = double.NaN;
            m_context.ReversePin.Set(0, m_nullSignal);
        }

        public void ExitState()
        {
            Reset();
        }

        /// <summary>
        /// Consumes at the caller's target position and returns to waiting. The count returned is
        /// how many signals Consume logged.
        /// </summary>
        public int MachineStopped(double targetPos)
        {
            int count = Consume(targetPos);
            m_context.CurrentState = m_context.m_waitForFirstDefectState;



            return count;
        }

        public void ProcessSignals(double currentPosition, InspectionSignal[] signals)
        {

            if (m_context.StopSignal != null)
            {
                m_context.ReversePin.Set(0, m_nullSignal);
                if (!m_slowDownDone)
                {
                    if (m_placementSettings.PharmaAccelerateOnReverse)
                    {
                        m_slowDownDone = HandleSlowDown(currentPosition);
                    }
                    else

                    {
                        m_context.SlowDownPin.Set(0, m_nullSignal);

                    }
                }
                if (HandleFinalStop(currentPosition))
                {
                    m_context.CurrentState = m_context.m_waitForFirstDefectState;
                }
            }
            else

            {
                m_context.CurrentState = m_context.m_errorState;
            }

        }

        private bool HandleSlowDown(double currentPosition)
        {
            double repeats = double.IsNaN(m_FrozenSlowDownProcessingDistanceRepeats) ? SlowDownProcessingDistanceRepeats : m_FrozenSlowDownProcessingDistanceRepeats;

            // Example: current 100, target distance 3 and slow-down 2 give 95. The ramp starts
            // once StopSignal.StopPosition is 95 or more.
            double signalPosition = currentPosition - (TargetDistanceRepeats + repeats);

            if (m_context.StopSignal.StopPosition >= signalPosition)
            {
                if (double.IsNaN(m_FrozenSlowDownProcessingDistanceRepeats)) m_FrozenSlowDownProcessingDistanceRepeats = repeats;

                // The slow-down ramp length is the frozen slow-down distance itself. The result
                // feeds m_slowDownDone.
                if (ProcessSignal(signalPosition, m_context.StopSignal, m_FrozenSlowDownProcessingDistanceRepeats, m_context.SlowDownPin))
                {
                    return true;

                }
            }
            return false;


        }


        private bool HandleFinalStop(double currentPosition)
        {
            double repeats = double.IsNaN(m_FrozenFinalStopProcessingDistanceRepeats) ? FinalStopProcessingDistanceRepeats : m_FrozenFinalStopProcessingDistanceRepeats;

            double signalPosition = currentPosition - (TargetDistanceRepeats + repeats);



            if (m_context.StopSignal.StopPosition >= signalPosition)
            {
                if (double.IsNaN(m_FrozenFinalStopProcessingDistanceRepeats)) m_FrozenFinalStopProcessingDistanceRepeats = repeats;

                // Unlike slow-down, the final stop ramps over SignalDurationRepeats, while its
                // trigger offset uses FinalStopDistanceRepeats.
                if (ProcessSignal(signalPosition, m_context.StopSignal, FinalStopDurationDistance, m_context.FinalStopPin))
                {
                    // Consumption is logged at the computed signal position, not the raw current
                    // position.
                    Consume(signalPosition);
                    return true;

                }
            }
            return false;


        }

        /// <summary>
        /// currentPosition here is the handler's shifted position, and the distance to the stop is
        /// taken as an absolute value. Example with duration 4 and stripe 1: at distance 0.5 the
        /// pin is reset and the signal is not handled. At 2 it is set to 0.5, which is distance
        /// divided by duration. At 6, which exceeds 5, the pin is reset and the signal reported
        /// handled.
        /// </summary>
        public bool ProcessSignal(double currentPosition, InspectionSignal s, double durationDistance, IIOStrategy pin)
        {
            bool handled = false;
            bool reset = false;

            double finalPosition = durationDistance;
            double completePosition = finalPosition + m_settings.StripeHeightRepeats;
            double currentDistance = currentPosition - s.StopPosition;
            if (currentDistance < 0)
                currentDistance *= -1;
            if (completePosition < currentDistance)
            {
                handled = true;
                reset = true;
            }
            if (m_settings.StripeHeightRepeats > currentDistance) reset = true;

            if (reset)
            {
                pin.Reset();
            }
            else
                pin.Set(1 - ((finalPosition - currentDistance) / finalPosition), s);

            return handled;

        }

        /// <summary>
        /// Builds one mask by OR-ing the ConsumerIDs of every RepeatStop strategy. The StopSignal
        /// is marked consumed by the context and counted once. Every signal GetSignals returns is
        /// then tagged RepeatStop and marked by the context. The StopSignal also gets the
        /// strategies' mask; any other signal is counted and logged. Example: a StopSignal plus two
        /// other returned signals gives 3.
        /// </summary>
        private int Consume(double pos)
        {
            uint addConsumed = 0;

            foreach (ISignalStrategy strategy in m_SignalOutput.GetStrategies(SignalTypes.RepeatStop))
            {
                addConsumed = addConsumed | strategy.ConsumerID;
            }


            int count = 0;
            if (m_context.StopSignal != null)
            {


                m_context.StopSignal.SetConsumed(m_context.ConsumerID);

                m_context.Log.Info("Consumed target reached {0} for {1} at StrategyTargetPos {2:0.0}", m_context.StopSignal, m_context.GetType().Name, pos);
                count = 1;
            }
            InspectionSignal next;
            foreach (InspectionSignal s in m_context.Queue.GetSignals(double.MaxValue, uint.MaxValue, out next))
            {
                // RepeatStop is the type WaitForFirstDefectState.ExitState later passes to
                // Queue.Remove.
                s.Types |= SignalTypes.RepeatStop;

                s.SetConsumed(m_context.ConsumerID);

                if (m_context.StopSignal == s)

                    s.SetConsumed(addConsumed);
                else
                {
                    count++;
                    m_context.Log.Info("Consumed target reached {0} for {1} at StrategyTargetPos {2:0.0}", s, m_context.GetType().Name, pos);
                }

            }
            return count;
        }

        /// <summary>
        /// Runs on exit, so all three pins are released whichever way the state is left.
        /// </summary>
        public void Reset()
        {
            m_context.SlowDownPin.Reset();
            m_context.FinalStopPin.Reset();
            m_context.ReversePin.Reset();
        }

        private double TargetDistanceRepeats
        {
            get
            {
                return m_settings.DistanceToTargetRepeats;
            }
        }

        private double FinalStopProcessingDistanceRepeats
        {
            get
            {
                return m_settings.FinalStopDistanceRepeats;
            }
        }

        private double FinalStopDurationDistance
        {
            get
            {
                return m_settings.SignalDurationRepeats;
            }

        }


        private double SlowDownProcessingDistanceRepeats
        {
            get
            {
                return m_settings.SlowDownDistanceRepeats;
            }
        }





    }
}

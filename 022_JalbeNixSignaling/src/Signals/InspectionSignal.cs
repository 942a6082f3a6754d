/*
 * Represents one queued signal: its position in repeats, its signal types and lanes, and
 * per-consumer progress. Consumers are identified by bit masks, and their started and consumed
 * bits accumulate in two uint fields. Each consumer may also attach a state object keyed by its
 * mask. Positions come from a fractional position, from a repeat plus image, or from a signal line
 * converted by the queue settings. StopPosition starts equal to SignalPosition so that derived
 * signals can shift it. The queue settings are cached in a static field shared by all signals.
 */
namespace JalbeNix.Signaling.Signals
{
    using System.Threading;
    using Interface;
    using NLog;
    using ServiceRegistry;
    using JalbeNix.ServiceRegistry.ServiceContracts;
    using TubeContracts.Configuration;
    using TubeContracts.Enums;
    using TubeContracts.Inspection;
    using System.Collections.Generic;

    public class InspectionSignal : ISignal
    {
        private static int s_SignalIDCounter;

        /// <summary>
        /// Resolved when the type initializes; the Settings property looks it up again lazily if it
        /// was null then.
        /// </summary>
        internal static ISignalQueueSettings s_Settings = ServiceExtensions.Settings[SettingsType.SignalQueueSettings] as ISignalQueueSettings;

        /// <summary>Logger instance.</summary>
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created on the first SetState, so signals without consumer state allocate no dictionary.
        /// </summary>
        private Dictionary<uint, object> m_ConsumerState;

        /// <summary>Bit-mask with handled (Consumed) consumers</summary>
        private uint m_handledConsumers;

        /// <summary>Bit-mask with started consumers</summary>
        private uint m_startedConsumers;

        public SignalTypes Types { get; set; }

        public LaneType LaneMask { get; set; }

        public uint EventMask { get; set; }

        public bool Skipped { get; set; }

        public virtual bool Disabled => false;

        public double SignalPosition { get; private set; }
               
        public int Repeat { get; private set; }

        public int ID { get; private set; }

        public double StopPosition { get; protected internal set; }

        private static int NextSignalID
            => Interlocked.Increment(ref s_SignalIDCounter);

        protected static ISignalQueueSettings Settings => s_Settings ?? (s_Settings = ServiceExtensions.Settings[SettingsType.SignalQueueSettings] as ISignalQueueSettings);

        /// <summary>
        /// The int cast truncates: 3.7 chains as repeat 3 with the last image, giving 4.0, then
        /// both positions are overwritten with 3.7 while Repeat stays 3.
        /// </summary>
        public InspectionSignal(double signalPosition)
            : this((int)signalPosition, Settings.ImagesPerLane)
        {
            StopPosition = SignalPosition = signalPosition;
        }

        public InspectionSignal(int repeat, int image)
        {
            Repeat = repeat;
            StopPosition = SignalPosition = GetRepeat(repeat, image);
            ID = NextSignalID;
        }

        /// <summary>
        /// Repeat is the truncated converted position, for example 12.75 gives 12.
        /// </summary>
        public InspectionSignal(long signalLine)
        {
            StopPosition = SignalPosition = Settings.SignalLineToRepeat(signalLine);
            Repeat = (int)StopPosition;
        }

        /// <summary>
        /// True as soon as any bit of mask has started.
        /// </summary>
        public bool HasStarted(uint mask)
        {
            return (m_startedConsumers & mask) != 0;
        }

        public virtual void SetStarted(uint mask)
        {
            m_startedConsumers |= mask;
        }

        public void SetConsumed(uint mask)
        {
            m_handledConsumers |= mask;
        }

        internal void ResetConsumed(uint mask)
        {
            m_handledConsumers &= ~mask;
        }

        /// <summary>
        /// Unlike HasStarted, this needs every bit of mask consumed; a zero mask always counts as
        /// consumed.
        /// </summary>
        public bool WasConsumed(uint mask)
        {
            return (m_handledConsumers & mask) == mask;
        }

        public void SetState(uint consumer, object state)
        {
            if (m_ConsumerState == null)
            {
                m_ConsumerState = new Dictionary<uint, object>();
            }
            m_ConsumerState[consumer] = state;
        }

        public object GetState(uint consumer)
        {
            if (m_ConsumerState != null && m_ConsumerState.TryGetValue(consumer, out var state))
            {
                return state;
            }

            return null;
        }

        /// <summary>
        /// Shallow copy: the clone keeps the same ID and shares the consumer-state dictionary.
        /// </summary>
        internal InspectionSignal Clone()
        {
            return (InspectionSignal)MemberwiseClone();
        }

        /// <summary>
        /// With 4 images per lane, repeat 10 image 3 gives 10.75 and image 4 gives 11.0. An image
        /// below 1 or above ImagesPerLane is replaced by ImagesPerLane with a warning. Without
        /// settings, or with zero images per lane, the result is repeat + 1.
        /// </summary>
        private static double GetRepeat(int repeat, int image)
        {
            if (Settings == null || Settings.ImagesPerLane == 0)
            {
                return repeat + 1;
            }

            if (image < 1)
            {
                log.Warn("Image shall be greater than zero. Taking {0}.", Settings.ImagesPerLane);
                image = Settings.ImagesPerLane;
            }
            if (image > Settings.ImagesPerLane)
            {
                log.Warn("Image={0} shall be less or equal ImagesPerLane={1}. Taking {1}.", image, Settings.ImagesPerLane);
                image = Settings.ImagesPerLane;
            }

            return repeat + (double)image / Settings.ImagesPerLane;
        }

        public override string ToString()
        {
            return $"Repeat: {Repeat}, StopPosition: {StopPosition}, SignalPosition: {SignalPosition}, Types: {Types}";
        }
    }
}

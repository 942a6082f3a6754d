/*
 * Holds live production state shared by camera and processing code. That state covers a queue of
 * LED code trigger positions, counters for reference image sequences, image stabilization results,
 * an image rate statistic and two unmanaged line-average buffers. Most setters compare with the
 * stored value and raise a matching event on SystemProvider.Instance.TraversingCamera only on a
 * real change, so that object must exist before they are set. The roll counter service is fetched
 * from the registry when the object is built, and its repeat count marks where a reference image
 * sequence starts. The static Instance field is not set by this class.
 */
using Brilato.Core.ImageProcessing;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Concurrent;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.Pattern;
using TubeSpeedBaseAlgorithms;
using TubeTraverse;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core
{
    public class tsTCProductionData : IDisposable
    {
        public enum VisibleRegistrationImage
        {
            Live,
            Reference
        }

        /// <summary>
        /// Looked up once, when the object is constructed, so the roll counter service must already
        /// be registered. Its RepeatCount feeds the LED code event and the sequence start.
        /// </summary>
        private IRollCounterReadService m_RollCounter = ServiceExtensions.Services[ServiceType.RollCounter] as IRollCounterReadService;

        /// <summary>
        /// Holds absolute trigger lines. IsLedCodeWithinLines reads it and drops entries that lie
        /// above the repeat being checked.
        /// </summary>
        public ConcurrentQueue<AbsLine_TopLine> TriggerAbsolutePositions_lines = new ConcurrentQueue<AbsLine_TopLine>();

        public int ReferenceImagePartialLineAverage_Length = -1;

        public int LiveImagePartialLineAverage_Length = -1;

        public bool IsLedCodeOnLeftSide = true;

        public bool IsContinuousTakeNewReferenceImageSequence = true;

        public bool TakeNewReferenceImageSequence = true;

        private bool disposed;

        public static tsTCProductionData Instance;

        public bool SoftwareTriggerEnabled;

        private tsProductionData productionData;

        private bool syncLedsRefreshThresholdsOnly;

        private int cameraSyncLedsState;

        private int triggerPosition_lines;

        private int repeatCounterRelativeOfSequenceStart;

        private int currentReferenceImageSequenceLength;

        private bool takeReferenceImage;

        private int numberOfReferenceImagesTakenSinceLastProgramReset;

        private bool imageStabilizationEnabled;

        private VisibleRegistrationImage activeVisibleRegistrationImage;

        private int imageStabilizationRegistrationY;

        private double imageStabilizationRegistrationQuality;

        public IntPtr ReferenceImagePartialLineAverage;

        public IntPtr LiveImagePartialLineAverage;

        public int NumberOfImagesSinceLastReference;

        public DateTime TimeStampOfReferenceImage;

        public bool SoundJokeModeOn;

        /// <summary>
        /// Only stores the given production data; the roll counter field has already been resolved
        /// by its initializer before this body runs.
        /// </summary>
        public tsTCProductionData(tsProductionData aProductionData)
        {
            productionData = aProductionData;
        }

        public bool SyncLedsRefreshThresholdsOnly
        {
            get
            {
                return syncLedsRefreshThresholdsOnly;
            }
            set
            {
                // Setting the same value again raises nothing; the event fires only on a change.
                if (syncLedsRefreshThresholdsOnly != value)
                {
                    syncLedsRefreshThresholdsOnly = value;
                    SystemProvider.Instance.TraversingCamera.RaiseSyncLedsRefreshThresholdsOnlyChangedEvent();
                }
            }
        }

        public int CameraSyncLedsState
        {
            get
            {
                return cameraSyncLedsState;
            }
            set
            {
                if (cameraSyncLedsState != value)
                {
                    cameraSyncLedsState = value;
                    SystemProvider.Instance.TraversingCamera.RaiseSyncLedsStateChangedEvent(value);
                }
            }
        }

        /// <summary>
        /// Read when TriggerPosition_lines changes and passed in the LED code event, so it must be
        /// set before TriggerPosition_lines for listeners to see the matching position.
        /// </summary>
        public long CurrentTriggerAbsolutePosition_lines { get; set; }

        public int TriggerPosition_lines
        {
            get
            {
                return triggerPosition_lines;
            }
            set
            {
                if (triggerPosition_lines != value)
                {
                    triggerPosition_lines = value;
                    // The event carries the absolute position, the new trigger line, the repeat
                    // count at the start of the current reference sequence and the roll counter's
                    // current repeat count.
                    SystemProvider.Instance.TraversingCamera.RaiseNewLedCodeEvent(CurrentTriggerAbsolutePosition_lines, value, repeatCounterRelativeOfSequenceStart, m_RollCounter.RepeatCount);
                }
            }
        }

        /// <summary>
        /// Whether an LED code trigger fell inside the repeat that starts at upperLine and is
        /// repeatLines long, its whole stripe (stripeHeight lines) within the repeat. Triggers above
        /// the repeat are taken out of the queue; the first one inside gives the top line of its
        /// stripe (-1 when none is inside).
        /// </summary>
        public bool IsLedCodeWithinLines(ConcurrentQueue<AbsLine_TopLine> triggerPositions, long upperLine, int repeatLines, int stripeHeight, out int ledCodeFirstStripeOffset)
        {
            ledCodeFirstStripeOffset = -1;
            // Worked case: upperLine 1000, repeatLines 500, stripeHeight 20. An entry at 950 is
            // dequeued. An entry at 1490 gives 1510 > 1500, so its stripe overruns and false is
            // returned. An entry at 1200 returns true with its TopLine. A found or overrunning
            // entry is only peeked, so it stays queued for the next call.
            while (triggerPositions.TryPeek(out var position))
            {
                if (position.AbsLine < upperLine)
                {
                    triggerPositions.TryDequeue(out _);
                    continue;
                }
                if (position.AbsLine + stripeHeight > upperLine + repeatLines)
                {
                    return false;
                }
                ledCodeFirstStripeOffset = position.TopLine;
                return true;
            }
            return false;
        }

        public int RepeatCounterRelativeOfSequenceStart
        {
            get
            {
                return repeatCounterRelativeOfSequenceStart;
            }
        }

        /// <summary>
        /// Moves the recorded sequence start back by value repeats; for example, a start of 42
        /// reverted by 3 gives 39.
        /// </summary>
        public void RevertRepeatCounterRelativeOfSequenceStart(int value)
        {
            repeatCounterRelativeOfSequenceStart -= value;
        }

        public int CurrentReferenceImageSequenceLength
        {
            get
            {
                return currentReferenceImageSequenceLength;
            }
        }

        public void ResetReferenceImageSequenceLength()
        {
            currentReferenceImageSequenceLength = 0;
        }

        /// <summary>
        /// The first increment after a reset records the roll counter's repeat count as the
        /// sequence start; later increments only count. For example, RepeatCount 42 and length 0
        /// give start 42 and length 1, and the next call gives length 2 with the start still 42.
        /// </summary>
        public void IncrementReferenceImageSequenceLength()
        {
            if (currentReferenceImageSequenceLength == 0)
            {
                repeatCounterRelativeOfSequenceStart = m_RollCounter.RepeatCount;
            }
            currentReferenceImageSequenceLength++;
        }

        public bool TakeReferenceImage
        {
            get
            {
                return takeReferenceImage;
            }
            set
            {
                if (takeReferenceImage != value)
                {
                    takeReferenceImage = value;
                    SystemProvider.Instance.TraversingCamera.RaiseTakeReferenceImageChangedEvent();
                }
            }
        }

        public int NumberOfReferenceImagesTakenSinceLastProgramReset
        {
            get
            {
                return numberOfReferenceImagesTakenSinceLastProgramReset;
            }
            set
            {
                if (numberOfReferenceImagesTakenSinceLastProgramReset != value)
                {
                    numberOfReferenceImagesTakenSinceLastProgramReset = value;
                    SystemProvider.Instance.TraversingCamera.RaiseNumberOfReferenceImagesTakenSinceLastProgramResetChangedEvent();
                }
            }
        }

        /// <summary>
        /// Writes the field directly, so unlike the setter it raises no change event.
        /// </summary>
        public void ResetNumberOfReferenceImagesTakenSinceLastProgramReset()
        {
            numberOfReferenceImagesTakenSinceLastProgramReset = 0;
        }

        public bool ImageStabilizationEnabled
        {
            get
            {
                return imageStabilizationEnabled;
            }
            set
            {
                if (imageStabilizationEnabled != value)
                {
                    imageStabilizationEnabled = value;
                    SystemProvider.Instance.TraversingCamera.RaiseImageStabilizationEnabledChangedEvent();
                }
            }
        }

        public VisibleRegistrationImage ActiveVisibleRegistrationImage
        {
            get
            {
                return activeVisibleRegistrationImage;
            }
            set
            {
                if (activeVisibleRegistrationImage != value)
                {
                    activeVisibleRegistrationImage = value;
                    SystemProvider.Instance.TraversingCamera.RaiseImageStabilizationEnabledChangedEvent();
                }
            }
        }

        public int ImageStabilizationRegistrationY
        {
            get
            {
                return imageStabilizationRegistrationY;
            }
            set
            {
                if (imageStabilizationRegistrationY != value)
                {
                    imageStabilizationRegistrationY = value;
                    SystemProvider.Instance.TraversingCamera.RaiseStabilizationRegistrationYChangedEvent();
                }
            }
        }

        public double ImageStabilizationRegistrationQuality
        {
            get
            {
                return imageStabilizationRegistrationQuality;
            }
            set
            {
                if (imageStabilizationRegistrationQuality != value)
                {
                    imageStabilizationRegistrationQuality = value;
                    SystemProvider.Instance.TraversingCamera.RaiseImageStabilizationRegistrationQualityChangedEvent();
                }
            }
        }

        /// <summary>
        /// Images per second since the last ResetImageStatistic: the image count divided by the
        /// seconds elapsed. For example, 30 images over 10 seconds gives 3.0. With zero images it
        /// returns 0 without dividing.
        /// </summary>
        public double IpS
        {
            get
            {
                if (NumberOfImagesSinceLastReference == 0)
                {
                    return 0.0;
                }
                return ((double)NumberOfImagesSinceLastReference / (DateTime.Now - TimeStampOfReferenceImage).TotalSeconds);
            }
        }

        public void IncrementNumberOfImages()
        {
            NumberOfImagesSinceLastReference++;
        }

        /// <summary>
        /// Starts a new rate window at the current time with zero images.
        /// </summary>
        public void ResetImageStatistic()
        {
            NumberOfImagesSinceLastReference = 0;
            TimeStampOfReferenceImage = DateTime.Now;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The two unmanaged line-average arrays are released on both paths, including from the
        /// finalizer, since they are not managed objects. The flag makes a second call skip them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                nqBaseAlgorithms.SafeDeleteUnmanagedArray(ref ReferenceImagePartialLineAverage);
                nqBaseAlgorithms.SafeDeleteUnmanagedArray(ref LiveImagePartialLineAverage);
                disposed = true;
            }
        }

        ~tsTCProductionData()
        {
            Dispose(false);
        }
    }
}

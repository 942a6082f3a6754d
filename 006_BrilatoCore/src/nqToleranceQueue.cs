/*
 * Filters integer readings: a new reading is accepted when it lies inside a band derived from
 * earlier accepted readings, and accepted readings feed a fixed-size sliding window with a running
 * sum and average. The base class owns the window and a switch countdown. During the countdown
 * accepted values are not queued and the fixed start bounds set the band. Afterwards the band is
 * built around the average or the last accepted value, either by a tolerance percentage or by that
 * percentage of an absolute range. The concrete queues compute the bounds and make the
 * accept-or-reject decision in Push, and the weighted variant keeps a parallel weight queue that
 * can let a reading outside the band through.
 */
using System;
using System.Collections.Generic;


using NLog;
using System.Linq;

namespace Brilato.Core
{
    #region nqToleranceQueue base classes
    
    public class nqWeightedValue<T>
    {
        public double Weight;
        public T Value;
    }

    public abstract class nqToleranceQueue<T1, T2> where T1 : IComparable<T1>
    {
        protected int _mCapacity;
        protected Queue<T1> _mQueueValues;
        protected T1 _mStartValue;
        /// <summary>
        /// A percentage, required to be above 0; 10 gives the factors 0.9 and 1.1 stored in
        /// _mUnifiedMinCorr1pp and _mUnifiedMaxCorr1pp.
        /// </summary>
        protected double _mAcceptableTolerance;
        /// <summary>
        /// Starts as the start value; the first queued value replaces it, because an empty queue
        /// hands the last accepted value back for subtraction.
        /// </summary>
        protected T1 _mSumValues;

        protected T2 _mMinStartAcceptableValue;
        protected T2 _mMaxStartAcceptableValue;
        protected T2 _mAverageValue;

        protected int _mSwitchCount;
        /// <summary>
        /// Counts down from the switch count with each accepted value; while it is above the queue
        /// length, which stays 0 until the countdown reaches 0, the start bounds apply.
        /// </summary>
        protected int _mSwitchCountLoop;
        protected T1 _mLastAcceptedValue;
        protected bool _mSkipValuesBevoreSwitch;
        protected T2 _mAcceptanceRange;
        protected bool _mUseAverageAcceptance;
        protected bool _mUseRangeValue;

        protected double _mUnifiedMinCorr1pp;
        protected double _mUnifiedMaxCorr1pp;
        protected double _mUnifiedMinCorr;
        protected double _mUnifiedMaxCorr;

        public abstract T1 AverageValue { get; }
        public int Capacity { get { return _mCapacity; } set { _mCapacity = value; } }
        public abstract T2 InternalAverageValue { get; }
        public abstract T2 AcceptableMinValue { get; }
        public abstract T2 AcceptableMaxValue { get; }
        public abstract T2 RegionOrAveragedAcceptableMinValue { get; }
        public abstract T2 RegionOrAveragedAcceptableMaxValue { get; }

        /// <summary>
        /// Requires a capacity of at least 1, a switch count below the capacity and a tolerance
        /// above 0, and throws ArgumentException otherwise. The queue starts empty, with the start
        /// value as both last accepted value and sum; this form selects percentage mode with
        /// average-based bounds.
        /// </summary>
        public nqToleranceQueue(int aCapacity, T1 aStartValue, T2 aMinStartAcceptableValue, T2 aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance)
        {
            if (aCapacity < 1)
                throw new ArgumentException("Parameter aCapacity must be greater than 1.", nameof(aCapacity));
            _mCapacity = aCapacity;

            if (aSwitchCount >= aCapacity)
                throw new ArgumentException("Parameter aSwitchCount must be lower than aCapacity.", nameof(aSwitchCount));
            _mSwitchCount = aSwitchCount;
            _mSwitchCountLoop = aSwitchCount;

            if (aAcceptableTolerance <= 0)
                throw new ArgumentException("Parameter aAcceptableTolerance must be greater than 0.", nameof(aAcceptableTolerance));
            _mAcceptableTolerance = aAcceptableTolerance;

            _mStartValue = aStartValue;
            _mLastAcceptedValue = _mStartValue;
            _mSumValues = _mStartValue;

            _mMinStartAcceptableValue = aMinStartAcceptableValue;
            _mMaxStartAcceptableValue = aMaxStartAcceptableValue;

            _mQueueValues = new Queue<T1>(aCapacity);

            _mUnifiedMinCorr1pp = (100 - _mAcceptableTolerance) / 100;
            _mUnifiedMaxCorr1pp = (100 + _mAcceptableTolerance) / 100;

            _mUseAverageAcceptance = true;
            _mUseRangeValue = false;
        }

        /// <summary>
        /// Selects range mode; the range value and its offsets are set by the derived constructors,
        /// not here.
        /// </summary>
        public nqToleranceQueue(int aCapacity, T1 aStartValue, T2 aMinStartAcceptableValue, T2 aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance, T2 aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : this(aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue,
                aSwitchCount, aAcceptableTolerance)
        {
            _mUseAverageAcceptance = aUseAverageAcceptance;
            _mSkipValuesBevoreSwitch = aSkipValuesBevoreSwitch;
            _mUseRangeValue = true;
        }

        /// <summary>
        /// One scan finds both extremes; with an empty queue both are the last accepted value.
        /// </summary>
        public void GetRunningMinMaxValues(out T1 minValue, out T1 maxValue)
        {
            if (_mQueueValues.Count > 0)
            {
                maxValue = minValue = _mQueueValues.First();

                foreach (T1 lValue in _mQueueValues)
                {
                    if (minValue.CompareTo(lValue) > 0)
                        minValue = lValue;

                    if (maxValue.CompareTo(lValue) < 0)
                        maxValue = lValue;
                }
            }
            else
            {
                maxValue = minValue = _mLastAcceptedValue;
            }
        }

        public int Length { get { return _mQueueValues.Count; } }

        /// <summary>
        /// A linear scan of up to Capacity items, repeated on every Push through the acceptance
        /// bounds; an empty queue falls back to the last accepted value.
        /// </summary>
        public T1 GetRunningMinimumValue()
        {
            T1 lValue;

            if (_mQueueValues.Count > 0)
            {
                lValue = _mQueueValues.First();

                foreach (T1 lLoopValue in _mQueueValues)
                {
                    if (lValue.CompareTo(lLoopValue) > 0)
                        lValue = lLoopValue;
                }
            }
            else
                lValue = _mLastAcceptedValue;

            return lValue;
        }

        public T1 GetRunningMaximumValue()
        {
            T1 lValue;

            if (_mQueueValues.Count > 0)
            {
                lValue = _mQueueValues.First();

                foreach (T1 lLoopValue in _mQueueValues)
                {
                    if (lValue.CompareTo(lLoopValue) < 0)
                        lValue = lLoopValue;
                }
            }
            else
                lValue = _mLastAcceptedValue;

            return lValue;
        }

        public T1 LastAcceptedValue => _mLastAcceptedValue;

        public bool UseAverageAcceptance => _mUseAverageAcceptance;

        public bool UseRangeValue => _mUseRangeValue;

        public T2 AcceptanceRange => _mAcceptanceRange;

        /// <summary>
        /// Returns what Push must subtract from the sum: the oldest value when the queue is full,
        /// the last accepted value when the queue is empty, and otherwise default 0. During the
        /// countdown the new value is not queued but still becomes the last accepted value. For
        /// example, with capacity 3, start 100 and switch count 1, pushing 102 subtracts 100 and
        /// queues nothing, so the average is 102. Pushing 104 subtracts 102 and queues it, giving
        /// an average of 104. Pushing 106 and 108 subtracts 0 each time, giving averages of 105 and
        /// 106. Pushing 110 evicts 104, so the sum is 324 and the average 108.
        /// </summary>
        protected T1 RemoveLastValueAndPushNewValue(T1 aNewValue)
        {
            T1 lLastValue = default(T1);

            if (_mQueueValues.Count > 0)
            {
                if (_mQueueValues.Count == _mCapacity)
                    lLastValue = _mQueueValues.Dequeue();
            }
            else
            {
                lLastValue = _mLastAcceptedValue;
            }

            if (_mSwitchCountLoop > 0)
            {
                _mSwitchCountLoop--;
            }
            else
            {
                _mQueueValues.Enqueue(aNewValue);
            }

            _mLastAcceptedValue = aNewValue;

            return lLastValue;
        }
    }

    public abstract class nqWeightedToleranceQueue<T1, T2> : nqToleranceQueue<T1, T2>
        where T1 : IComparable<T1>
    {
        protected Queue<double> _mQueueWeights;
        /// <summary>
        /// Starts at 0, as does _mLastAcceptedWeight, so the weight fallbacks are 0 on a new queue.
        /// </summary>
        protected double _mSumWeights;
        protected double _mAverageWeight;
        protected double _mLastAcceptedWeight;

        public nqWeightedToleranceQueue(int aCapacity, T1 aStartValue, T2 aMinStartAcceptableValue, T2 aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance)
            : base(aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue,
                  aSwitchCount, aAcceptableTolerance)
        {
            _mQueueWeights = new Queue<double>(aCapacity);
        }

        public nqWeightedToleranceQueue(int aCapacity, T1 aStartValue, T2 aMinStartAcceptableValue, T2 aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance, T2 aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : base(aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue,
                  aSwitchCount, aAcceptableTolerance, aAcceptanceRange, aUseAverageAcceptance, aSkipValuesBevoreSwitch)
        {
            _mQueueWeights = new Queue<double>(aCapacity);
        }

        public double LastAcceptedWeight => _mLastAcceptedWeight;

        public double AverageWeight => _mAverageWeight;

        /// <summary>
        /// Same eviction rule as for values, but it doesn't count down itself: it reads
        /// _mSwitchCountLoop as already updated by RemoveLastValueAndPushNewValue, so Push must
        /// call that method first.
        /// </summary>
        protected double RemoveLastWeightAndPushNewWeight(double aNewWeight)
        {
            double lLastWeight = 0;

            if (_mQueueWeights.Count > 0)
            {
                if (_mQueueWeights.Count == _mCapacity)
                    lLastWeight = _mQueueWeights.Dequeue();
            }
            else
            {
                lLastWeight = _mLastAcceptedWeight;
            }

            if (_mSwitchCountLoop <= 0)
                _mQueueWeights.Enqueue(aNewWeight);

            _mLastAcceptedWeight = aNewWeight;

            return lLastWeight;
        }

        public double GetRunningMinimumWeight()
        {
            double lWeight;

            if (_mQueueWeights.Count > 0)
            {
                lWeight = _mQueueWeights.First();

                foreach (double lLoopValue in _mQueueWeights)
                {
                    if (lWeight > lLoopValue)
                        lWeight = lLoopValue;
                }
            }
            else
                lWeight = _mLastAcceptedWeight;

            return lWeight;
        }

        public double GetRunningMaximumWeight()
        {
            double lWeight;

            if (_mQueueWeights.Count > 0)
            {
                lWeight = _mQueueWeights.First();

                foreach (double lLoopValue in _mQueueWeights)
                {
                    if (lWeight < lLoopValue)
                        lWeight = lLoopValue;
                }
            }
            else
                lWeight = _mLastAcceptedWeight;

            return lWeight;
        }
    }
    #endregion

    #region Toleranelist implementations
    public class nqToleranceIntQueue : nqToleranceQueue<int, double>
    {
        public nqToleranceIntQueue(int aCapacity, int aStartValue, int aMinStartAcceptableValue, int aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance)
            : base(aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue,
                aSwitchCount, aAcceptableTolerance)
        {
            // The start value must lie strictly inside the start bounds, for example start 100
            // with bounds 90 and 110; otherwise ArgumentException is thrown.
            if (aMinStartAcceptableValue >= aStartValue)
                throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.",
                    nameof(aMinStartAcceptableValue));

            if (aMaxStartAcceptableValue <= aStartValue)
                throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.",
                    nameof(aMaxStartAcceptableValue));

            // With a switch count of 0 the start bounds never apply, so the first band is built
            // around this start average.
            _mAverageValue = _mStartValue;
        }

        public nqToleranceIntQueue(int aCapacity, int aStartValue, int aMinStartAcceptableValue, int aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance, int aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : base(aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue,
                aSwitchCount, aAcceptableTolerance, aAcceptanceRange, aUseAverageAcceptance, aSkipValuesBevoreSwitch)
        {
            if (aMinStartAcceptableValue >= aStartValue)
                throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.",
                    nameof(aMinStartAcceptableValue));

            if (aMaxStartAcceptableValue <= aStartValue)
                throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.",
                    nameof(aMaxStartAcceptableValue));

            _mAverageValue = _mStartValue;

            // The sign is dropped; range 50 and tolerance 10 give band offsets of -5 and +5.
            _mAcceptanceRange = Math.Abs(aAcceptanceRange);

            _mUnifiedMinCorr = -1 * _mAcceptanceRange * _mAcceptableTolerance / 100;
            _mUnifiedMaxCorr = 1 * _mAcceptanceRange * _mAcceptableTolerance / 100;
        }

        public override int AverageValue => (int)Math.Round(_mAverageValue, MidpointRounding.AwayFromZero);

        public override double InternalAverageValue => _mAverageValue;

        /// <summary>
        /// Takes the lower of two limits, so the band covers both: the queue minimum times the
        /// lower factor, floored after subtracting 0.5, and the region or average limit. At
        /// tolerance 10 a queue minimum of 90 gives floor(81 - 0.5) = 80.
        /// </summary>
        public override double AcceptableMinValue
        {
            get
            {
                double lRunningMinimumCheckValue = (int)Math.Floor((int)Convert.ToDouble(GetRunningMinimumValue()) * _mUnifiedMinCorr1pp - 0.5);

                double lAcceptedMinimumValue = RegionOrAveragedAcceptableMinValue;

                return lRunningMinimumCheckValue < lAcceptedMinimumValue ? lRunningMinimumCheckValue : lAcceptedMinimumValue;
            }
        }

        /// <summary>
        /// Takes the higher of the queue maximum times the upper factor, ceiled after adding 0.5,
        /// and the region or average limit; a queue maximum of 100 at tolerance 10 gives 111.
        /// </summary>
        public override double AcceptableMaxValue
        {
            get
            {
                double lRunningMaximumCheckValue = (int)Math.Ceiling((int)Convert.ToDouble(GetRunningMaximumValue()) * _mUnifiedMaxCorr1pp + 0.5);

                double lAcceptedMaximumValue = RegionOrAveragedAcceptableMaxValue;

                return lRunningMaximumCheckValue > lAcceptedMaximumValue ? lRunningMaximumCheckValue : lAcceptedMaximumValue;
            }
        }

        /// <summary>
        /// The start lower bound applies while the queue is shorter than the remaining countdown,
        /// which holds until switch-count values have been accepted. After that the centre is the
        /// average, or the last accepted value when average acceptance is off. The centre is
        /// lowered by the factor or by the range offset and floored after subtracting 0.5, so an
        /// average of 100 gives 89 in percentage mode at tolerance 10 and 94 with offset -5.
        /// </summary>
        public override double RegionOrAveragedAcceptableMinValue => _mQueueValues.Count < _mSwitchCountLoop ? _mMinStartAcceptableValue : (_mUseAverageAcceptance ? (_mUseRangeValue ? (int)Math.Floor(_mAverageValue + _mUnifiedMinCorr - 0.5) : (int)Math.Floor(_mAverageValue * _mUnifiedMinCorr1pp - 0.5)) : (_mUseRangeValue ? (int)Math.Floor(_mLastAcceptedValue + _mUnifiedMinCorr - 0.5) : (int)Math.Floor(_mLastAcceptedValue * _mUnifiedMinCorr1pp - 0.5)));

        /// <summary>
        /// Makes the same choice for the upper bound, raised and ceiled after adding 0.5: an
        /// average of 100 gives 111 at tolerance 10, or 106 with offset +5.
        /// </summary>
        public override double RegionOrAveragedAcceptableMaxValue => _mQueueValues.Count < _mSwitchCountLoop ? _mMaxStartAcceptableValue : (_mUseAverageAcceptance ? (_mUseRangeValue ? (int)Math.Ceiling(_mAverageValue + _mUnifiedMaxCorr + 0.5) : (int)Math.Ceiling(_mAverageValue * _mUnifiedMaxCorr1pp + 0.5)) : (_mUseRangeValue ? (int)Math.Ceiling(_mLastAcceptedValue + _mUnifiedMaxCorr + 0.5) : (int)Math.Ceiling(_mLastAcceptedValue * _mUnifiedMaxCorr1pp + 0.5)));

        /// <summary>
        /// Both bounds are taken from the state before this value, and a rejected value changes
        /// nothing. The average divides the int sum by an int count, so it is truncated to a whole
        /// number: a sum of 211 over 2 values gives 105.
        /// </summary>
        public bool Push(int aNewValue)
        {
            if (aNewValue < AcceptableMinValue || aNewValue > AcceptableMaxValue)
                return false;

            int lValueToRemove = RemoveLastValueAndPushNewValue(aNewValue);

            _mSumValues -= lValueToRemove;
            _mSumValues += aNewValue;

            if (_mQueueValues.Count > 0)
                _mAverageValue = _mSumValues / _mQueueValues.Count;
            else
                _mAverageValue = _mSumValues;

            return true;
        }
    }

    public class nqToleranceWeightedIntQueue : nqWeightedToleranceQueue<int, double>
    {
        public nqToleranceWeightedIntQueue(int aCapacity, int aStartValue, int aMinStartAcceptableValue, int aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance)
            : base(aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue,
                aSwitchCount, aAcceptableTolerance)
        {
            // Same start-bound checks, start average and range setup as nqToleranceIntQueue.
            if (aMinStartAcceptableValue >= aStartValue)
                throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.",
                    nameof(aMinStartAcceptableValue));

            if (aMaxStartAcceptableValue <= aStartValue)
                throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.",
                    nameof(aMaxStartAcceptableValue));

            _mAverageValue = _mStartValue;
        }

        public nqToleranceWeightedIntQueue(int aCapacity, int aStartValue, int aMinStartAcceptableValue, int aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance, int aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : base(aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue,
                aSwitchCount, aAcceptableTolerance, aAcceptanceRange, aUseAverageAcceptance, aSkipValuesBevoreSwitch)
        {
            if (aMinStartAcceptableValue >= aStartValue)
                throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.",
                    nameof(aMinStartAcceptableValue));

            if (aMaxStartAcceptableValue <= aStartValue)
                throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.",
                    nameof(aMaxStartAcceptableValue));

            _mAverageValue = _mStartValue;

            _mAcceptanceRange = Math.Abs(aAcceptanceRange);

            _mUnifiedMinCorr = -1 * _mAcceptanceRange * _mAcceptableTolerance / 100;
            _mUnifiedMaxCorr = 1 * _mAcceptanceRange * _mAcceptableTolerance / 100;
        }

        public override int AverageValue => (int)Math.Round(_mAverageValue, MidpointRounding.AwayFromZero);

        public override double InternalAverageValue => _mAverageValue;

        public override double AcceptableMinValue
        {
            get
            {
                double lRunningMinimumCheckValue = (int)Math.Floor((int)Convert.ToDouble(GetRunningMinimumValue()) * _mUnifiedMinCorr1pp - 0.5);

                double lAcceptedMinimumValue = RegionOrAveragedAcceptableMinValue;

                return lRunningMinimumCheckValue < lAcceptedMinimumValue ? lRunningMinimumCheckValue : lAcceptedMinimumValue;
            }
        }

        public override double AcceptableMaxValue
        {
            get
            {
                double lRunningMaximumCheckValue = (int)Math.Ceiling((int)Convert.ToDouble(GetRunningMaximumValue()) * _mUnifiedMaxCorr1pp + 0.5);

                double lAcceptedMaximumValue = RegionOrAveragedAcceptableMaxValue;

                return lRunningMaximumCheckValue > lAcceptedMaximumValue ? lRunningMaximumCheckValue : lAcceptedMaximumValue;
            }
        }

        public override double RegionOrAveragedAcceptableMinValue => _mQueueValues.Count < _mSwitchCountLoop ? _mMinStartAcceptableValue : (_mUseAverageAcceptance ? (_mUseRangeValue ? (int)Math.Floor(_mAverageValue + _mUnifiedMinCorr - 0.5) : (int)Math.Floor(_mAverageValue * _mUnifiedMinCorr1pp - 0.5)) : (_mUseRangeValue ? (int)Math.Floor(_mLastAcceptedValue + _mUnifiedMinCorr - 0.5) : (int)Math.Floor(_mLastAcceptedValue * _mUnifiedMinCorr1pp - 0.5)));

        public override double RegionOrAveragedAcceptableMaxValue => _mQueueValues.Count < _mSwitchCountLoop ? _mMaxStartAcceptableValue : (_mUseAverageAcceptance ? (_mUseRangeValue ? (int)Math.Ceiling(_mAverageValue + _mUnifiedMaxCorr + 0.5) : (int)Math.Ceiling(_mAverageValue * _mUnifiedMaxCorr1pp + 0.5)) : (_mUseRangeValue ? (int)Math.Ceiling(_mLastAcceptedValue + _mUnifiedMaxCorr + 0.5) : (int)Math.Ceiling(_mLastAcceptedValue * _mUnifiedMaxCorr1pp + 0.5)));

        /// <summary>
        /// Unlike nqToleranceIntQueue, a value outside the band is rejected only when its weight is
        /// at least 105% of the largest queued weight: with a maximum of 2.0, weight 2.0 is
        /// accepted and 2.2 rejected. With no queued weights the maximum falls back to the last
        /// accepted weight, so on a new queue any non-negative weight rejects an out-of-band value.
        /// In-band values are accepted whatever their weight.
        /// </summary>
        public bool Push(int aNewValue, double aNewWeight)
        {
            if (aNewValue < AcceptableMinValue || aNewValue > AcceptableMaxValue)
            {
                double lRunningMaximumCheckValue = GetRunningMaximumWeight();

                if (lRunningMaximumCheckValue * 1.05 <= aNewWeight)
                    return false;
            }

            int lValueToRemove = RemoveLastValueAndPushNewValue(aNewValue);
            double lWeightToRemove = RemoveLastWeightAndPushNewWeight(aNewWeight);

            _mSumValues -= lValueToRemove;
            _mSumValues += aNewValue;

            if (_mQueueValues.Count > 0)
                _mAverageValue = _mSumValues / _mQueueValues.Count;
            else
                _mAverageValue = _mSumValues;

            _mSumWeights -= lWeightToRemove;
            _mSumWeights += aNewWeight;

            // The weight average uses floating-point division, unlike the truncated value average.
            if (_mQueueWeights.Count > 0)
                _mAverageWeight = _mSumWeights / _mQueueWeights.Count;
            else
                _mAverageWeight = _mSumWeights;

            return true;
        }
    }
    #endregion
}

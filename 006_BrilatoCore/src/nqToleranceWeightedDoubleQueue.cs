using System;
using System.Linq;

namespace Brilato.Core
{
    /// <summary>
    /// deviation queue witch stores values and weights for a given time span. Including methods for checking acceptance of new values and weights.
    /// </summary>
    public class nqToleranceWeightedDoubleQueue : nqWeightedToleranceQueue<double, double>
    {
        public event DoubleAverageValueChangedHandler EvtAverageValueChanged;
        private double _mOldAverageValue = double.NaN;

        /// <summary>
        /// deviation queue witch stores values and weights for a given time span. Including methods for checking acceptance of new values and weights.
        /// </summary>
        /// <param name="aCapacity">maximum count of items inside the queue</param>
        /// <param name="aStartValue">expected start value. Values are accepted by deviation to that value.</param>
        /// <param name="aMinStartAcceptableValue">minimum value which must be accepted if queue is not filled with values (until SwitchCount is reached)</param>
        /// <param name="aMaxStartAcceptableValue">maximum value which must be accepted if queue is not filled with values (until SwitchCount is reached)</param>
        /// <param name="aSwitchCount">until this count is reached values will be accepted by value intervall. After count is reached values will be accepted by deviation to a
        /// reference value (last accepted value or averaged value).</param>
        /// <param name="aAcceptableTolerance">allowed deviation from a reference value (last accepted value or averaged value). Values are accepted if they are within the deviation interval.</param>
        public nqToleranceWeightedDoubleQueue(int aCapacity, double aStartValue, double aMinStartAcceptableValue, double aMaxStartAcceptableValue, int aSwitchCount, double aAcceptableTolerance)
            : base(aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, aSwitchCount, aAcceptableTolerance)
        {
            // The start value must lie strictly inside the start limits, or the constructor
            // throws.
            if (aMinStartAcceptableValue >= aStartValue)
                throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue");
            if (aMaxStartAcceptableValue <= aStartValue)
                throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue");

            // The average starts at the start value, so the first average-based check has a
            // reference.
            _mAverageValue = _mStartValue;                //inital average value

        }

        /// <summary>
        /// deviation queue witch stores values and weights for a given time span. Including methods for checking acceptance of new values and weights.
        /// </summary>
        /// <param name="aCapacity">maximum count of items inside the queue</param>
        /// <param name="aStartValue">expected start value. Values are accepted by deviation to that value.</param>
        /// <param name="aMinStartAcceptableValue">minimum value which must be accepted if queue is not filled with values (until SwitchCount is reached)</param>
        /// <param name="aMaxStartAcceptableValue">maximum value which must be accepted if queue is not filled with values (until SwitchCount is reached)</param>
        /// <param name="aSwitchCount">until this count is reached values will be accepted by value intervall. After count is reached values will be accepted by deviation to a
        /// reference value (last accepted value or averaged value).</param>
        /// <param name="aAcceptableTolerance">allowed deviation from a reference value (last accepted value or averaged value). Values are accepted if they are within the deviation interval.</param>
        /// <param name="aAcceptanceRange">range for acceptance calculations based on stored values. If value is above that value the tolerance will be applied to the acceptance range. Use this
        /// to compensate very small values.</param>
        /// <param name="aUseAverageAcceptance">true if acceptance will be calculated based on averaged values. False if acceptance will be calculated based on the last accepted value.</param>
        /// <param name="aSkipValuesBevoreSwitch">true if values bevore start value are skipped, flase if they are not.</param>
        public nqToleranceWeightedDoubleQueue(int aCapacity, double aStartValue, double aMinStartAcceptableValue, double aMaxStartAcceptableValue, int aSwitchCount, double aAcceptableTolerance, double aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : base(aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, aSwitchCount, aAcceptableTolerance, aAcceptanceRange, aUseAverageAcceptance, aSkipValuesBevoreSwitch)
        {
            if (aMinStartAcceptableValue >= aStartValue)
                throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue");
            if (aMaxStartAcceptableValue <= aStartValue)
                throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue");

            _mAverageValue = _mStartValue;                //inital average value
            _mAcceptanceRange = Math.Abs(aAcceptanceRange);
            // Fixed band from the range. Example: range 50, tolerance 10 gives -5 and +5.
            _mUnifiedMinCorr = -_mAcceptanceRange * _mAcceptableTolerance / 100;
            _mUnifiedMaxCorr = _mAcceptanceRange * _mAcceptableTolerance / 100;
        }

        /// <summary>
        /// the running average value of values in the queue
        /// </summary>
        public override double AverageValue
        {
            get { return _mAverageValue; }
        }

        public override double InternalAverageValue
        {
            get { return _mAverageValue; }
        }


        /// <summary>
        /// the calulated minimum acceptable value for a new item to add to the queue
        /// </summary>
        public override double AcceptableMinValue
        {
            get {

                // Unlike the unweighted queue, this bound is not rounded, and the maximum side
                // below uses the running maximum.
                double minStorageValueWithCorr = (GetRunningMinimumValue() * _mUnifiedMinCorr1pp);

                //minumim value could be acceptable minimum value or acceptable value from region if region has been switched
                double aAcceptableMinValue = RegionOrAveragedAcceptableMinValue;
                // The lower of the two candidate bounds wins, so the acceptance window only
                // widens.
                return minStorageValueWithCorr < aAcceptableMinValue ? minStorageValueWithCorr : aAcceptableMinValue;
            }
        }

        /// <summary>
        /// the calulated maximum acceptable value for a new item to add to the queue
        /// </summary>
        public override double AcceptableMaxValue
        {
            get
            {
                double maxStorageValueWithCorr = (GetRunningMaximumValue() * _mUnifiedMaxCorr1pp);

                //maximum value could be acceptable maximum value or acceptable value from region if region has been switched
                double aAcceptableMaxValue = RegionOrAveragedAcceptableMaxValue;
                return maxStorageValueWithCorr > aAcceptableMaxValue ? maxStorageValueWithCorr : aAcceptableMaxValue;
            }
        }


        /// <summary>
        /// the acceptable value limit for a new item if the switch count has been reached
        /// </summary>
        public override double RegionOrAveragedAcceptableMinValue
        {
            get
            {
                // Below the switch count only the fixed start interval applies. Skipping in Push
                // decrements this same counter, which shortens the start phase.
                if (_mQueueValues.Count < _mSwitchCountLoop)
                    return _mMinStartAcceptableValue;               
                if (!_mUseAverageAcceptance)
                    return _mUseRangeValue?_mLastAcceptedValue + _mUnifiedMinCorr:_mLastAcceptedValue * _mUnifiedMinCorr1pp;
                else
                    return _mUseRangeValue?_mAverageValue + _mUnifiedMinCorr:_mAverageValue * _mUnifiedMinCorr1pp;
            }
        }


        /// <summary>
        /// the acceptable value limit for a new item if the switch count has been reached
        /// </summary>
        public override double RegionOrAveragedAcceptableMaxValue
        {
            get
            {
                if (_mQueueValues.Count < _mSwitchCountLoop)
                    return _mMaxStartAcceptableValue;
                if (!_mUseAverageAcceptance)
                    return _mUseRangeValue?_mLastAcceptedValue + _mUnifiedMaxCorr:_mLastAcceptedValue * _mUnifiedMaxCorr1pp;
                else
                    return _mUseRangeValue?_mAverageValue + _mUnifiedMaxCorr:_mAverageValue * _mUnifiedMaxCorr1pp;
            }
        }

        /// <summary>
        /// check only if an item and its weigth are acceptable to be added to the queue
        /// </summary>
        /// <param name="aNewValue">a new item for the queue</param>
        /// <param name="aNewWeight">a new item weight for the queue</param>
        /// <returns>true if item and weight are acceptable to be added to the queue. Else false.</returns>
        public bool Probe(double aNewValue, double aNewWeight)
        {
            //push only if inside acceptable range
            if ( aNewValue < AcceptableMinValue || aNewValue > AcceptableMaxValue )
            {
                double curMaxWeight = this.GetRunningMaximumWeight();
                // An out-of-range value still passes if its weight is below 75% of the running
                // maximum weight. A heavier value is refused.
                if (aNewWeight >= (curMaxWeight * 0.75)) //allow weights below 75% of running max weight
                    //do not accept and push
                    return false;
            }

            double tolerance = 0.25;
            double centerVal = _mStartValue;
            // This hard limit applies to every item, even in range. Example: start 100 accepts
            // 75 to 125, widened to cover the start interval.
            double lowLimit = Math.Min(centerVal - Math.Abs(centerVal) * tolerance, _mMinStartAcceptableValue);
            double highLimit = Math.Max(centerVal + Math.Abs(centerVal) * tolerance, _mMaxStartAcceptableValue);
            if (aNewValue < lowLimit || aNewValue > highLimit)  //allow +-25 % deviation from start value
                return false;

            //successfull
            return true;
        }

        /// <summary>
        /// Only the average is overwritten: the queue, the sums and the event state stay unchanged,
        /// and the method always returns false.
        /// </summary>
        public bool PushOnly(double aNewValue)
        {
            //correct average
            _mAverageValue = aNewValue;

            return false;
        }


        /// <summary>
        /// pushes a new item into the queue if its value is inside the acceptable region. Only items inside the acceptable value region are added. Old values are removed.
        /// </summary>
        /// <param name="aNewValue">the new item</param>
        /// <param name="aNewWeight">the new item weight</param>
        /// <returns>true if item has been added. Otherwise false</returns>
        public bool Push(double aNewValue, double aNewWeight)
        {
            //push only if inside acceptable range and start limit
            if (!Probe(aNewValue, aNewWeight))
                return false;

            //first frames, skip them
            if ((_mSwitchCountLoop > 0) && _mSkipValuesBevoreSwitch)
            {
                // While skipping, a value counts as accepted but is not stored, and each skip
                // shortens the remaining start phase by one.
                _mSwitchCountLoop--;
                return true;
            }

            //remove last from sum list
            double aremoveValue = RemoveLastValueAndPushNewValue(aNewValue);
            // Values and weights are pushed together so both queues stay the same length and in
            // step.
            double aremoveWeight = RemoveLastWeightAndPushNewWeight(aNewWeight);

            //correct average
            _mSumValues -= aremoveValue;

            _mSumValues += aNewValue;
            if (_mQueueValues.Count > 0)
                _mAverageValue = _mSumValues / _mQueueValues.Count;
            else
                _mAverageValue = _mSumValues;

            _mSumWeights -= aremoveWeight;

            _mSumWeights += aNewWeight;
            if (_mQueueWeights.Count > 0)
                _mAverageWeight = _mSumWeights / _mQueueWeights.Count;
            else
                _mAverageWeight = _mSumWeights;

            if (EvtAverageValueChanged != null)
            {
                // The event fires on the first push, because the old value starts as NaN. After
                // that it fires only when the change exceeds 5% of the sum of the old and new
                // averages. Example: 100 to 111 gives 11/211, about 0.052, so it fires.
                if (double.IsNaN(_mOldAverageValue) || (Math.Abs(_mAverageValue - _mOldAverageValue) / (_mAverageValue + _mOldAverageValue) > 0.05))
                {
                    //Raise events
                    EvtAverageValueChanged(_mOldAverageValue, _mAverageValue);
                }
            }

            // The old average is updated on every stored push, so slow drift of less than 5% per
            // push never raises the event.
            _mOldAverageValue = _mAverageValue;

            return true;
        }

    }
}

using System;
using System.Linq;

namespace Brilato.Core
{
    /// <summary>
    /// deviation queue witch stores values for a given time span. Including methods for checking acceptance of new values.
    /// </summary>
    public class nqToleranceDoubleQueue : nqToleranceQueue<double, double>
    {

        /// <summary>
        /// deviation queue witch stores values for a given time span. Including methods for checking acceptance of new values.
        /// </summary>
        /// <param name="aCapacity">maximum count of items inside the queue</param>
        /// <param name="aStartValue">expected start value. Values are accepted by deviation to that value.</param>
        /// <param name="aMinStartAcceptableValue">minimum value which must be accepted if queue is not filled with values (until SwitchCount is reached)</param>
        /// <param name="aMaxStartAcceptableValue">maximum value which must be accepted if queue is not filled with values (until SwitchCount is reached)</param>
        /// <param name="aSwitchCount">until this count is reached values will be accepted by value intervall. After count is reached values will be accepted by deviation to a
        /// reference value (last accepted value or averaged value).</param>
        /// <param name="aAcceptableTolerance">allowed deviation from a reference value (last accepted value or averaged value). Values are accepted if they are within the deviation interval.</param>
        public nqToleranceDoubleQueue(int aCapacity, int aStartValue, int aMinStartAcceptableValue, int aMaxStartAcceptableValue, int aSwitchCount, double aAcceptableTolerance)
            : base(aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, aSwitchCount, aAcceptableTolerance)
        {
            // The start value must lie strictly between the two start limits, so the start window
            // is never empty or one-sided; equal limits throw here.
            if (aMinStartAcceptableValue >= aStartValue)
                throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue");
            if (aMaxStartAcceptableValue <= aStartValue)
                throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue");

            // The average starts at the start value so that average-based limits have a reference
            // before any value has been pushed.
            _mAverageValue = _mStartValue;                //inital average value

        }

        /// <summary>
        /// deviation queue witch stores values for a given time span. Including methods for checking acceptance of new values.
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
        public nqToleranceDoubleQueue(int aCapacity, int aStartValue, int aMinStartAcceptableValue, int aMaxStartAcceptableValue, int aSwitchCount, double aAcceptableTolerance, int aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : base(aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, aSwitchCount, aAcceptableTolerance, aAcceptanceRange, aUseAverageAcceptance, aSkipValuesBevoreSwitch)
        {
            if (aMinStartAcceptableValue >= aStartValue)
                throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue");
            if (aMaxStartAcceptableValue <= aStartValue)
                throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue");

            _mAverageValue = _mStartValue;                //inital average value
            // The sign of the range is dropped, so a negative range gives the same band as a
            // positive one.
            _mAcceptanceRange = Math.Abs(aAcceptanceRange);
            // Tolerance is taken as a percent of the range, giving a fixed band. Example: range
            // 200, tolerance 5 gives -10 here and +10 below.
            _mUnifiedMinCorr = -_mAcceptanceRange * _mAcceptableTolerance / 100;
            _mUnifiedMaxCorr = _mAcceptanceRange * _mAcceptableTolerance / 100;         
        }

        /// <summary>
        /// the running average value of all values in the queue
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
                
                //get min storage value
                double minStorageValueWithCorr = (int)Math.Floor((GetRunningMinimumValue() * _mUnifiedMinCorr1pp) - 0.5);

                //minumim value could be acceptable minimum value or acceptable value from region if region has been switched
                double aAcceptableMinValue = RegionOrAveragedAcceptableMinValue;
                // The wider (lower) of the two bounds wins, so a value near the stored minimum
                // stays acceptable even when the reference band has moved away from it.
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
                // This bound scales from the largest stored value; the result is rounded up to a
                // whole number.
                double maxStorageValueWithCorr = (int)Math.Ceiling((GetRunningMaximumValue() * _mUnifiedMaxCorr1pp) + 0.5);

                //maximum value could be acceptable maximum value or acceptable value from region if region has been switched
                double aAcceptableMaxValue = RegionOrAveragedAcceptableMaxValue;
                // The wider (higher) of the two bounds wins.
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
                // Until the queue holds the switch count of values, only the fixed start interval
                // applies.
                if (_mQueueValues.Count < _mSwitchCountLoop)
                    return _mMinStartAcceptableValue;
                // The extra 0.5 widens the band by half a unit on each side, so values that round
                // onto the edge still pass.
                if (!_mUseAverageAcceptance)
                    return _mUseRangeValue?_mLastAcceptedValue + _mUnifiedMinCorr - 0.5: (_mLastAcceptedValue * _mUnifiedMinCorr1pp) - 0.5;
                else
                    return _mUseRangeValue?_mAverageValue + _mUnifiedMinCorr - 0.5:(_mAverageValue * _mUnifiedMinCorr1pp) - 0.5;
            }
        }


        /// <summary>
        /// the acceptable value limit for a new item if the switch count has been reached
        /// </summary>
        public override double RegionOrAveragedAcceptableMaxValue
        {
            get
            {
                // Same switch rule as the minimum: the fixed start limit applies until enough
                // values are stored.
                if (_mQueueValues.Count < _mSwitchCountLoop)
                    return _mMaxStartAcceptableValue;
                if (!_mUseAverageAcceptance)
                    return _mUseRangeValue?_mLastAcceptedValue + _mUnifiedMaxCorr + 0.5: (_mLastAcceptedValue * _mUnifiedMaxCorr1pp) + 0.5;
                else
                    return _mUseRangeValue?_mAverageValue + _mUnifiedMaxCorr + 0.5:(_mAverageValue * _mUnifiedMaxCorr1pp) + 0.5;
            }
        }

        /// <summary>
        /// pushes a new item into the queue if its value is inside the acceptable region. Only items inside the acceptable value region are added. Old values are removed.
        /// </summary>
        /// <param name="aNewValue">the new item</param>
        /// <returns>true if item has been added. Otherwise false</returns>
        public bool Push(double aNewValue)
        {
            //push only if inside acceptable range
            if (aNewValue < AcceptableMinValue || aNewValue > AcceptableMaxValue)
                //do not accept and push
                return false;

            //remove last from sum list
            double aremoveValue = RemoveLastValueAndPushNewValue(aNewValue);

            //correct average
            _mSumValues -= aremoveValue;
            // The sum is kept running instead of recomputed; the removed value is whatever the
            // base call returns when the queue drops an old entry.
            _mSumValues += aNewValue;
            // With an empty queue the sum itself is used, which avoids dividing by zero.
            if (_mQueueValues.Count > 0)
                _mAverageValue = _mSumValues / (double)_mQueueValues.Count;
            else
                _mAverageValue = _mSumValues;

            return true;
        }

    }
}

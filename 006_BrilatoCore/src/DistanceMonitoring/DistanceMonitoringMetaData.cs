/*
 * Holds the repeat, zone ID and icon-based results of one distance measurement. Equality covers
 * all four properties, and ordering by repeat number puts higher repeats first. ToString gives one
 * line per result and adds the partner line only when that result is in use.
 */
using System;
using TubeContracts.Inspection.Features;
using TubeContracts.Inspection.Features.Measurement;

namespace Brilato.Core.DistanceMonitoring
{
    public class DistanceMonitoringMetaData : IComparable, IMetaData
    {
        public int Repeat { get; set; }

        public int ZoneID { get; set; }

        public IIconBasedMeasurementResult Result { get; set; }

        public IIconBasedMeasurementResult PartnerResult { get; set; }

        public int CompareTo(object obj)
        {
            // The comparison is reversed: with Repeat 3 on this and 5 on obj, 5.CompareTo(3) gives
            // 1, so this sorts after. Any other type, or null, compares as equal.
            if (obj is DistanceMonitoringMetaData castOper)
                return castOper.Repeat.CompareTo(Repeat);
            return 0;
        }

        public override string ToString()
        {
            string result = GetString(Result);

            if (PartnerResult.InUse)
            {
                result += $"\n{GetString(PartnerResult)}";
            }

            return result;
        }

        private string GetString(IIconBasedMeasurementResult r)
        {
            return $"Repeat: {Repeat}; Zone: {ZoneID}; {r}";
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj is null) return false;
            // Result and PartnerResult are interface-typed, so == compares references, not
            // contents.
            if (!(obj is DistanceMonitoringMetaData other))
                return false;
            else
                return this.Repeat == other.Repeat
                    && this.ZoneID == other.ZoneID
                    && this.Result == other.Result
                    && this.PartnerResult == other.PartnerResult;
        }

        /// <summary>
        /// The hash covers the same four values as Equals.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Repeat, ZoneID, Result, PartnerResult);

        public static bool operator ==(DistanceMonitoringMetaData left, DistanceMonitoringMetaData right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(DistanceMonitoringMetaData left, DistanceMonitoringMetaData right) => !(left == right);

        /// <summary>
        /// Null sorts before any instance. A non-null left against a null right gets CompareTo 0,
        /// so &lt; and &gt; are false while &lt;= and &gt;= are true.
        /// </summary>
        public static bool operator <(DistanceMonitoringMetaData left, DistanceMonitoringMetaData right) => left is null ? right is object : left.CompareTo(right) < 0;

        public static bool operator <=(DistanceMonitoringMetaData left, DistanceMonitoringMetaData right) => left is null || left.CompareTo(right) <= 0;

        public static bool operator >(DistanceMonitoringMetaData left, DistanceMonitoringMetaData right) => left is object && left.CompareTo(right) > 0;

        public static bool operator >=(DistanceMonitoringMetaData left, DistanceMonitoringMetaData right) => left is null ? right is null : left.CompareTo(right) >= 0;
    }
}

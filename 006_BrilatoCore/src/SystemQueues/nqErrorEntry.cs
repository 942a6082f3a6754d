/*
 * Holds one queued error record whose equality, hash and ordering depend only on value, so two
 * records with the same value match even when their other fields differ. The interfaces are
 * implemented explicitly, so callers reach them through a cast or a generic constraint. The
 * two-argument comparer methods ignore the instance, so any record, even default, can serve as the
 * comparer.
 */
#region Using directives

using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

#endregion

namespace Brilato.Core.SystemQueues
{
    public struct nqErrorEntry : IComparer<nqErrorEntry>, IEqualityComparerWithTolerance<nqErrorEntry , long>, IEqualityComparer<nqErrorEntry>, IEquatableWithTolerance<nqErrorEntry , long>, IEquatable<nqErrorEntry>, IComparable<nqErrorEntry>

    {
        #region Public Fields

        /// <summary>
        /// Sole key for equality, hashing and ordering; none of these methods reads the other
        /// fields.
        /// </summary>
        public long value;
        public long datalinePrev;

        public int RegXPrev;
        public long dataline;

        public int RegX;
        public int RegY;
        public double RegQuality;

        public int RepeatID;
        public bool IsSkippable;

        #endregion Public Fields

        #region Public Methods

        public override string ToString()
        {
            return $"RepeatID {RepeatID} with line {value};";
        }

        /// <summary>
        /// The argument is unboxed, so anything other than a boxed nqErrorEntry, including null,
        /// throws instead of returning false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals(object obj)
        {
            return (value == ((nqErrorEntry)obj).value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IComparer<nqErrorEntry>.Compare(nqErrorEntry x, nqErrorEntry y)
        {
            return Comparer<long>.Default.Compare(x.value, y.value);
        }

        /// <summary>
        /// The bound is strict: values 100 and 103 match with t 4 but not with t 3, and a t of 0 or
        /// less never matches.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEqualityComparerWithTolerance<nqErrorEntry, long>.EqualsWithTolerance(nqErrorEntry x, nqErrorEntry y, long t)
        {
            return Math.Abs(x.value - y.value) < t;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEquatableWithTolerance<nqErrorEntry, long>.EqualsWithTolerance(nqErrorEntry other, long t)
        {
            return Math.Abs(value - other.value) < t;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEquatable<nqErrorEntry>.Equals(nqErrorEntry other)
        {
            return value == other.value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEqualityComparer<nqErrorEntry>.Equals(nqErrorEntry x, nqErrorEntry y)
        {
            return x.value == y.value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IEqualityComparer<nqErrorEntry>.GetHashCode(nqErrorEntry obj)
        {
            return obj.value.GetHashCode();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IComparable<nqErrorEntry>.CompareTo(nqErrorEntry other)
        {
            return Comparer<long>.Default.Compare(value, other.value);
        }

        #endregion Public Methods
    }
}

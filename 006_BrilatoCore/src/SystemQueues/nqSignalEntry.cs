/*
 * Holds one pending output signal for the signal queue, keyed only on SignalPosition for equality,
 * hashing and ordering. Entries at the same line therefore match whatever their type or lane mask.
 * As in nqErrorEntry, the comparer interfaces are explicit, and their two-argument forms ignore
 * the instance.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using TubeContracts.Enums;
using System.Runtime.CompilerServices;

#endregion

namespace Brilato.Core.SystemQueues
{

    public struct nqSignalEntry : IComparer<nqSignalEntry>, IEqualityComparerWithTolerance<nqSignalEntry, long>, IEqualityComparer<nqSignalEntry>, IEquatableWithTolerance<nqSignalEntry, long>, IEquatable<nqSignalEntry>, IComparable<nqSignalEntry>
    {
        #region Public Fields
        /// <summary>
        /// Line stamp at which the signal fires; nqSignalQueue zeroes it on dequeue and treats
        /// values of 0 or less as no longer pending.
        /// </summary>
        public long SignalPosition;
        public int RepeatID;
        /// <summary>
        /// Together with RepeatID, this lets nqSignalQueue drop the entry once that repeat has been
        /// marked skipped.
        /// </summary>
        public bool IsSkipable;
        public SignalTypes SignalType;
        /// <summary>
        /// Lane mask captured when the signal was queued; nqSignalQueue applies this stored mask at
        /// output time rather than the current configuration.
        /// </summary>
        public UInt32 LaneMask;
        /// <summary>
        /// Marks entries that nqSignalQueue sets aside when waste removal starts, if still pending,
        /// and reinserts when it stops, shifted by the waste length in lines.
        /// </summary>
        public bool WasteModeShift;


        #endregion Public Fields

        #region Public Methods

        public override string ToString()
        {
            return $"RepeatID {RepeatID} with type '{SignalType}' and line {SignalPosition};";
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals(object obj)
        {
            return SignalPosition == ((nqSignalEntry)obj).SignalPosition;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
        {
            return SignalPosition.GetHashCode();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IComparer<nqSignalEntry>.Compare(nqSignalEntry x, nqSignalEntry y)
        {
            return Comparer<long>.Default.Compare(x.SignalPosition, y.SignalPosition);
        }

        /// <summary>
        /// The bound is strict: positions 500 and 510 match with t 11 but not with t 10.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEqualityComparerWithTolerance<nqSignalEntry, long>.EqualsWithTolerance(nqSignalEntry x, nqSignalEntry y, long t)
        {
            return Math.Abs(x.SignalPosition - y.SignalPosition) < t;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEquatableWithTolerance<nqSignalEntry, long>.EqualsWithTolerance(nqSignalEntry other, long t)
        {
            return Math.Abs(SignalPosition - other.SignalPosition) < t;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEquatable<nqSignalEntry>.Equals(nqSignalEntry other)
        {
            return SignalPosition == other.SignalPosition;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEqualityComparer<nqSignalEntry>.Equals(nqSignalEntry x, nqSignalEntry y)
        {
            return x.SignalPosition == y.SignalPosition;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IEqualityComparer<nqSignalEntry>.GetHashCode(nqSignalEntry obj)
        {
            return obj.SignalPosition.GetHashCode();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IComparable<nqSignalEntry>.CompareTo(nqSignalEntry other)
        {
            return Comparer<long>.Default.Compare(SignalPosition, other.SignalPosition);
        }

        #endregion Public Methods
    }


}

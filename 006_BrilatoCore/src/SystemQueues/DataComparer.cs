/*
 * Declares tolerance-aware equality contracts, with V as the compared type and T as the tolerance,
 * alongside the exact equality they inherit.
 */
using System;
using System.Collections.Generic;

namespace Brilato.Core.SystemQueues
{
    public interface IEquatableWithTolerance<V, T> : IEquatable<V>
    {
        bool EqualsWithTolerance(V other, T t);
    }
    public interface IEqualityComparerWithTolerance<V, T> : IEqualityComparer<V>
    {
        bool EqualsWithTolerance(V x, V y, T t);
    }
}

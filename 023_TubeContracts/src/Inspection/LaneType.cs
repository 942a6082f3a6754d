/*
 * Wraps a lane bit mask in a value type with set operators, so lane sets combine with & and | and
 * compare by their bits; a plain uint converts to it implicitly, but getting the uint back needs
 * an explicit cast.
 */
namespace TubeContracts.Inspection
{
    /// <summary>
    /// Set of lanes as a bit mask, bit n for lane n.
    /// </summary>
    public struct LaneType : System.IEquatable<LaneType>
    {
        public static readonly LaneType None = new LaneType(0);

        /// <summary>All lanes.</summary>
        public static readonly LaneType Both = new LaneType(uint.MaxValue);

        private readonly uint m_Mask;

        private LaneType(uint mask)
        {
            m_Mask = mask;
        }

        /// <summary>
        /// Lane 3 gives 1u &lt;&lt; 3 = 0x8; C# masks a uint shift count to its low five bits, so
        /// lane 32 wraps back to bit 0.
        /// </summary>
        public static LaneType Get(int lane) => new LaneType(1u << lane);

        public static implicit operator LaneType(uint mask) => new LaneType(mask);

        public static explicit operator uint(LaneType lanes) => lanes.m_Mask;

        public static LaneType operator &(LaneType a, LaneType b) => new LaneType(a.m_Mask & b.m_Mask);

        public static LaneType operator |(LaneType a, LaneType b) => new LaneType(a.m_Mask | b.m_Mask);

        public static bool operator ==(LaneType a, LaneType b) => a.m_Mask == b.m_Mask;

        public static bool operator !=(LaneType a, LaneType b) => a.m_Mask != b.m_Mask;

        public bool Equals(LaneType other) => m_Mask == other.m_Mask;

        public override bool Equals(object obj) => obj is LaneType other && Equals(other);

        /// <summary>
        /// The mask bits themselves serve as the hash, so sets that are Equal also hash equal.
        /// </summary>
        public override int GetHashCode() => (int)m_Mask;

        /// <summary>
        /// Lanes 0 and 3 print as "0x9".
        /// </summary>
        public override string ToString() => "0x" + m_Mask.ToString("X");
    }
}

/*
 * Holds one pattern-match outcome: the offset of the best position relative to the pattern's own
 * place, and a quality score. Equality covers all three fields.
 */
namespace Brilato.Core.ImageProcessing
{
    using System;

    public struct MatchingResult : IEquatable<MatchingResult>
    {
        public int OffsetX { get; set; }

        public int OffsetY { get; set; }

        public double Quality { get; set; }

        public override string ToString()
        {
            return ToString(";");
        }

        public string ToString(string separator)
        {
            // Prints quality with three decimals, for example offsetX=-8;offsetY=-3;quality=0.975.
            return $"offsetX={OffsetX}{separator}offsetY={OffsetY}{separator}quality={Quality.ToString("0.000")}";
        }

        public override bool Equals(object obj)
        {
            // A null, or a boxed value of another type, makes the unboxing cast throw; the
            // exception is caught and false is returned.
            try
            {
                return Equals((MatchingResult)obj);
            }
            catch
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(OffsetX, OffsetY, Quality);
        }

        public static bool operator ==(MatchingResult left, MatchingResult right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(MatchingResult left, MatchingResult right)
        {
            return !(left == right);
        }

        public bool Equals(MatchingResult other)
        {
            // Quality is compared exactly, so two results that differ only by rounding are
            // unequal.
            return OffsetX == other.OffsetX && OffsetY == other.OffsetY && Quality == other.Quality;
        }
    }
}

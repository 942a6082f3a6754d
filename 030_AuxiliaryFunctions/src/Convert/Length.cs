/*
 * Converts lengths between millimetres and inches and between metres and feet; dividing by the
 * constant yields the larger unit.
 */
namespace AuxiliaryFunctions.Convert
{
    public static class Length
    {
        private const double MillimetresPerInch = 25.4;
        private const double MetresPerFoot = 0.3048;

        public static double From_mm_To_inch(double mm) => mm / MillimetresPerInch;

        /// <summary>
        /// An extension method, so 2.0.From_inch_To_mm() gives 50.8.
        /// </summary>
        public static double From_inch_To_mm(this double inch) => inch * MillimetresPerInch;

        public static double From_m_To_ft(double m) => m / MetresPerFoot;

        public static double From_ft_To_m(double ft) => ft * MetresPerFoot;
    }
}

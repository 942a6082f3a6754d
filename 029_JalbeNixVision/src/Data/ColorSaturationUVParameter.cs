/*
 * Pair of U and V saturation values set once in the constructor and read-only from outside.
 */
namespace JalbeNix.Vision.Data
{
    public class ColorSaturationUVParameter
    {
        public ColorSaturationUVParameter(int u, int v)
        {
            SaturationU = u;
            SaturationV = v;
        }

        public int SaturationU { get; private set; }
        public int SaturationV { get; private set; }
    }
}

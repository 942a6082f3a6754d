/*
 * Holds a final position, -1 by default, and a count of consecutive matches that starts at zero.
 */
namespace Brilato.Core.ImageProcessing
{
    public class Match
    {
        public Match(int finalPos = -1)
        {
            FinalPosition = finalPos;
            NumberOfConsecutiveMatches = 0;
        }

        public int FinalPosition { get; set; }

        public int NumberOfConsecutiveMatches { get; set; }
    }
}

/*
 * A registration offset in X and Y, with a flag for a result that may be wrong. Zero has both
 * offsets 0 and the flag cleared.
 */
namespace TubeContracts.Structs
{
    public struct sRegistration
    {
        public static readonly sRegistration Zero = new sRegistration() { RegX = 0, RegY = 0, MayBeWrong = false };

        public int RegX;
        public int RegY;
        public bool MayBeWrong;   // 0 or  1
    }
}

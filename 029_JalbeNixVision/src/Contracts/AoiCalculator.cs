using System.Drawing;

namespace JalbeNix.Vision.Contracts
{
    /// <summary>
    /// Works out the sensor window (AOI) to read for a wanted stripe height and offset.
    /// </summary>
    public abstract class AoiCalculator
    {
        protected readonly ICameraSettings settings;

        protected AoiCalculator(ICameraSettings settings)
        {
            this.settings = settings;
        }

        public abstract Rectangle Calculate(int desiredHeight, int verticalOffset, out int numberOfLinesToSkip);
    }
}

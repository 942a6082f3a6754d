using System.Globalization;

namespace AuxiliaryFunctions.Simulation
{
    /// <summary>What a recorded raw film holds: frame size, frame count and the camera calibration it was taken with.</summary>
    public class MetaData
    {
        public int Width { get; set; }

        /// <summary>Rows of all frames together.</summary>
        public int TotalHeight { get; set; }

        /// <summary>Rows of one frame.</summary>
        public int Height { get; set; }

        public int Count { get; set; }

        public int NumberOfUsedPixel { get; set; }

        /// <summary>Physical repeat length in mm.</summary>
        public double RepeatLength { get; set; }

        /// <summary>mm a pixel.</summary>
        public double CameraResolution { get; set; }

        public double HeightCompensation { get; set; }
    }

    /// <summary>The metadata part of a raw film's file name, e.g.
    /// "w=2048,th=12000,h=4000,c=3,px=2048,rl=350.5,res=0.085,hc=1" (invariant numbers).</summary>
    public static class FileNameParser
    {
        public static string BuildMetaDataString(MetaData metaData)
            => string.Format(CultureInfo.InvariantCulture, "w={0},th={1},h={2},c={3},px={4},rl={5},res={6},hc={7}",
                metaData.Width, metaData.TotalHeight, metaData.Height, metaData.Count, metaData.NumberOfUsedPixel,
                metaData.RepeatLength, metaData.CameraResolution, metaData.HeightCompensation);
    }
}

/*
 * Holds a roll's repeat geometry as plain settable properties on a serializable object. The copy
 * constructor hands each value of another IRepeatConfig to the full constructor, so both paths set
 * the same fields. A null lane array becomes an empty one in every constructor, but the setter can
 * still assign null.
 */
using System;
using JalbeNix.ServiceRegistry;
using TubeContracts.Inspection;

namespace TubeSystem.Objects.Orders
{
    /// <summary>
    /// The repeat geometry a roll was recorded with, taken from the settings when the roll starts
    /// so that the roll can be shown later with the settings of its time.
    /// </summary>
    [Serializable]
    public class RepeatConfig : IRepeatConfig
    {
        /// <summary>
        /// Starts with an empty lane array so that readers of WebLanes need not test for null. All
        /// numbers start at zero and all flags at false.
        /// </summary>
        public RepeatConfig() { WebLanes = Array.Empty<IWebLane>(); }

        public RepeatConfig(double repeatHeightMM, int repeatHeightPX, double webLeftMM, double webWidthMM, int repeatWidthPX, double resolutionMM,
            int laneCount, int imagesPerLane, bool rotateLiveImage, IWebLane[] webLanes, double deviceMiddleMM, double cameraMiddleMM, bool measuredFromFront)
        {
            RepeatHeightMM = repeatHeightMM;
            RepeatHeightPX = repeatHeightPX;
            WebLeftMM = webLeftMM;
            WebWidthMM = webWidthMM;
            RepeatWidthPX = repeatWidthPX;
            ResolutionMM = resolutionMM;
            LaneCount = laneCount;
            ImagesPerLane = imagesPerLane;
            RotateLiveImage = rotateLiveImage;
            WebLanes = webLanes ?? Array.Empty<IWebLane>();
            DeviceMiddleMM = deviceMiddleMM;
            CameraMiddleMM = cameraMiddleMM;
            MeasuredFromFront = measuredFromFront;
        }

        /// <summary>
        /// The source's WebLanes array is passed on as the same reference, so this object and the
        /// source share one array.
        /// </summary>
        public RepeatConfig(IRepeatConfig other)
            : this(other.RepeatHeightMM, other.RepeatHeightPX, other.WebLeftMM, other.WebWidthMM, other.RepeatWidthPX, other.ResolutionMM,
                  other.LaneCount, other.ImagesPerLane, other.RotateLiveImage, other.WebLanes, other.DeviceMiddleMM, other.CameraMiddleMM, other.MeasuredFromFront)
        {
        }

        public double RepeatHeightMM { get; set; }
        public int RepeatHeightPX { get; set; }
        public double WebLeftMM { get; set; }
        public double WebWidthMM { get; set; }
        /// <summary>
        /// This value is not stored: the repeat width in millimetres is the web width, so setting
        /// WebWidthMM changes both.
        /// </summary>
        public double RepeatWidthMM => WebWidthMM;
        public int RepeatWidthPX { get; set; }
        public double ResolutionMM { get; set; }
        public int LaneCount { get; set; }
        public int ImagesPerLane { get; set; }
        public bool RotateLiveImage { get; set; }
        public IWebLane[] WebLanes { get; set; }
        public double DeviceMiddleMM { get; set; }
        public double CameraMiddleMM { get; set; }
        public bool MeasuredFromFront { get; set; }
    }
}

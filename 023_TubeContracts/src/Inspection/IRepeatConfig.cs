/*
 * Declares the read-only repeat geometry of a roll: repeat height and width in millimetres and
 * pixels, web position and width, resolution, lane and image counts, the web lanes, and the camera
 * and device middles.
 */
namespace TubeContracts.Inspection
{
    /// <summary>
    /// Repeat geometry of a roll (lanes, repeat height, images per lane).
    /// </summary>
    public interface IRepeatConfig
    {
        double RepeatHeightMM { get; }
        int RepeatHeightPX { get; }
        double WebLeftMM { get; }
        double WebWidthMM { get; }
        double RepeatWidthMM { get; }
        int RepeatWidthPX { get; }
        double ResolutionMM { get; }
        int LaneCount { get; }
        int ImagesPerLane { get; }
        bool RotateLiveImage { get; }
        JalbeNix.ServiceRegistry.IWebLane[] WebLanes { get; }
        double DeviceMiddleMM { get; }
        double CameraMiddleMM { get; }
        bool MeasuredFromFront { get; }
    }
}

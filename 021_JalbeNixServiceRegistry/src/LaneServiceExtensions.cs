namespace JalbeNix.ServiceRegistry
{
    using System.Linq;

    /// <summary>
    /// Outer boundaries (in camera or screen pixels) of a set of lanes ordered left to right; 0 for
    /// no lanes.
    /// </summary>
    public static class LaneServiceExtensions
    {
        public static int GetLeftLaneBoundary(ILane[] lanes)
        {
            return lanes.Length == 0 ? 0 : lanes[0].LeftCam;
        }

        public static int GetRightLaneBoundary(ILane[] lanes)
        {
            return lanes.Length == 0 ? 0 : lanes[lanes.Length - 1].RightCam;
        }

        public static int GetLeftInspectionLaneBoundary(this ILane[] lanes)
        {
            return GetLeftLaneBoundary(lanes);
        }

        public static int GetRightInspectionLaneBoundary(this ILane[] lanes)
        {
            return GetRightLaneBoundary(lanes);
        }

        public static int GetLeftScreenLaneBoundary(ILane[] lanes)
        {
            return lanes.Length == 0 ? 0 : lanes[0].LeftScreen;
        }

        /// <summary>
        /// Left edge of the leftmost enabled lane; 0 when no lane is enabled.
        /// </summary>
        public static int GetLeftEnabledInspectionLaneBoundary(ILane[] lanes)
        {
            var enabled = lanes.Where(l => l.Enabled).ToArray();
            return enabled.Length == 0 ? 0 : enabled.Min(l => l.LeftCam);
        }

        /// <summary>
        /// Right edge of the rightmost enabled lane; 0 when no lane is enabled.
        /// </summary>
        public static int GetRightEnabledInspectionLaneBoundary(ILane[] lanes)
        {
            var enabled = lanes.Where(l => l.Enabled).ToArray();
            return enabled.Length == 0 ? 0 : enabled.Max(l => l.RightCam);
        }
    }

    /// <summary>
    /// The registered services, for classes that reach them through a static property.
    /// </summary>
    public static class ILaneServiceExtensions
    {
        public static ILaneService LaneService => ServiceExtensions.Services[ServiceType.Lane] as ILaneService;
    }

    public static class IDistortionServiceExtensions
    {
        public static IDistortionService DistortionService => ServiceExtensions.Services[ServiceType.Distortion] as IDistortionService;
    }

    public static class IUserIOConversionServiceExtensions
    {
        public static IUserIOConversionService UserIOConversionService => ServiceExtensions.Services[ServiceType.UserIOConversion] as IUserIOConversionService;
    }

    public static class IStatusMessageServiceExtensions
    {
        public static IStatusMessageService StatusMessageService => ServiceExtensions.Services[ServiceType.StatusMessage] as IStatusMessageService;
    }
}

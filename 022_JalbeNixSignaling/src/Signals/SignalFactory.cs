namespace JalbeNix.Signaling.Signals
{
    using TubeContracts.Enums;
    using TubeContracts.Hardware;
    using Interface;
    using ServiceRegistry;
    using ServiceRegistry.ServiceContracts;
    using TubeContracts.Inspection;
    using TubeContracts.Infrastructure;

    /// <summary>
    /// Factory for creating <see cref="ISignal"/> instances.
    /// </summary>
    internal static class SignalFactory
    {
        /// <summary>
        /// Instantiates a <see cref="ISignal"/> instance (a signal position)
        /// </summary>
        /// <param name="repeat">Specifies the position of the signal in number of repeats (1 repeat = 1 stripe line)</param>
        /// <param name="image">Number of the image (1..Serie.ImagesPerLane). The specified repeat is the last stripe line (up to wounding) of the image.</param>
        /// <param name="types">Flags specifying the signal types</param>
        /// <returns>The new signal</returns>
        public static ISignal CreateSignal(int repeat, int image, SignalTypes types)
        {
            // Signals without DefectFound are plain, position-only signals.
            if (!types.HasFlag(SignalTypes.DefectFound))
            {
                return new InspectionSignal(repeat, image)
                {
                    Types = types
                };
            }

            // HasFlag with combined flags needs both WrongTuber and TubeNotFound set; either one
            // alone gives a defect signal.
            return types.HasFlag(SignalTypes.WrongTuber | SignalTypes.TubeNotFound)
                ? (ISignal)new QLinkWasteSignal(repeat, image)
                {
                    Types = types
                }
                : new QLinkDefectSignal(repeat, image)
                {
                    Types = types
                };
        }

        public static ISignal
            CreateImmediateSignal(SignalTypes types)
        {
            var cameraService = ServiceExtensions.Services[ServiceType.CameraInfoService] as ICameraInfoService;
            return types == SignalTypes.Calibration
                ? new CalibrationSignal(cameraService.LastCameraStripe.SignalLine)
                {
                    Types = types
                }
                : new InspectionSignal(cameraService.LastCameraStripe.SignalLine)
                {
                    Types = types
                };
        }
    }
}

using System.Windows;

namespace TubeContracts.Configuration
{
    /// <summary>
    /// Settings for locating the registration zone and refining its match.
    /// </summary>
    public interface IRegistrationZoneZoomToolConfiguration
    {
        /// <summary>
        /// the defined distance of the Zone to the upper border of the FieldOfView
        /// </summary>
        int ZoneToBorderDistanceInImagePixel { get; }

        /// <summary>
        /// the defined size of the FieldOfView downsampling pyramid
        /// </summary>
        int WindowSize { get; }

        /// <summary>
        /// the defined area of the Zone, in the FieldOfView coordinate system
        /// </summary>
        Rect RegistrationZoneInImagePixel { get; }

        /// <summary>
        /// defines if the fine tuning method is Normalized cross-correlation (NCC),
        /// or Sum of squared differences (SSD), or Sum of absolute differences (SAD)
        /// </summary>
        int RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD { get; set; }

        /// <summary>
        /// defines the window size of the fine tuning in horizontal direction
        /// </summary>
        int RegistrationFineTuningWindowSizeWidth { get; set; }

        /// <summary>
        /// defines the window size of the fine tuning in vertical direction
        /// </summary>
        int RegistrationFineTuningWindowSizeHeight { get; set; }

        /// <summary>
        /// defines the search radius of the fine tuning in horizontal direction
        /// </summary>
        int RegistrationFineTuningSearchRadiusHorizontal { get; set; }

        /// <summary>
        /// defines the search radius of the fine tuning in vertical direction
        /// </summary>
        int RegistrationFineTuningSearchRadiusVertical { get; set; }

        /// <summary>
        /// Weithed averaging feature is applicable to Normalized cross-correlation (NCC) matching method only.
        /// It makes the NCC matching to use the resulting centroid varlue of the probability distribution
        /// instead of using the maximum point in location sorting within the search window.
        /// 
        /// It is recommended to enable this option with NCC matching method to get more stable
        /// and reliable matching accuracy and performance.
        /// </summary>
        bool EnableRegistrationFineTuningNCCWeightedAveraging { get; set; }

        /// <summary>
        /// This feature is applicable to Sum of absolute differences (SAD) or Sum of squared differences (SSD) matching method only.
        /// It first performs downsampling reduced SSD or SAD match then performas original image scale (slower) as match validation.
        /// It could result in up 3x performace improvement from normal SSD or SAD methods.
        /// 
        /// This features works only of the Downsampling pyramid window size is set to larger than 15 pixels
        /// </summary>
        bool EnableRegistrationFineTuningDownsampling_SSD_SAD { get; set; }
    }
}

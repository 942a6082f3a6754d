using JalbeNix.ServiceRegistry;
using System.ComponentModel;
using System.Drawing;
using JalbeNix.Serialization.Xml;
using TubeContracts.Configuration;

namespace Brilato.Core
{
    /// <summary>
    /// Defines averaging settings for Brilato DataMatrix code inspection.
    /// </summary>
    public interface IAveragingSettings : ISettings
    {
        /// <summary>
        /// If set to 'true', averaging will be performed.
        /// </summary>
        [StoreAsUser]
        [Category("Averaging")]
        [Description("If set to 'true', averaging will be performed.")]
        bool Enabled { get; set; }

        /// <summary>
        /// Returns true the averaging is enabled and the repeat count is larger than 1, false otherwise.
        /// </summary>
        [Browsable(false)]
        bool Active { get; }

        /// <summary>
        ///     Number of repeats used for averaging.
        /// </summary>
        [StoreAsUser]
        [Category("Averaging")]
        [Description("Number of repeats used for averaging.")]
        int RepeatCount { get; set; }

        /// <summary>
        /// Erosion size for averaged min image.
        /// </summary>
        [StoreAsUser]
        [Category("Averaging")]
        [Description("Erosion size for averaged min image.")]
        int ErosionSize { get; set; }

        /// <summary>
        /// Dilation size for averaged max image.
        /// </summary>
        [StoreAsUser]
        [Category("Averaging")]
        [Description("Dilation size for averaged max image.")]
        int DilationSize { get; set; }

        /// <summary>
        /// The accepted maximum error during average amalganation.
        /// </summary>
        [StoreAsUser]
        [Category("Averaging")]
        [Description("The accepted maximum error during averageg amalganation.")]
        double RegistrationPrecision { get; set; }

        /// <summary>
        /// The maximal amalganation repeat count.
        /// </summary>
        [Category("Averaging")]
        [Description("The maximal amalganation repeat count.")]
        int MaxRepeatCount { get; set; }

        /// <summary>
        /// The minimal amalganation repeat count.
        /// </summary>
        [Category("Averaging")]
        [Description("The minimal amalganation repeat count.")]
        int MinRepeatCount { get; set; }

        /// <summary>
        /// The maximum overlay color when 'GenerateAveragingDebugImages' is set to 'true'.
        /// </summary>
        [StoreAsUser]
        [Category("Averaging")]
        [Description("The maximum overlay color when 'GenerateAveragingDebugImages' is set to 'true'.")]
        Color MaxOverlayColor { get; set; }

        /// <summary>
        /// The difference amplification factor for averaging debug images generation.
        /// </summary>
        [StoreAsUser]
        [Category("Averaging")]
        [Description("The difference amplification factor for averaging debug images generation.")]
        double DifferenceAmplificationFactor { get; set; }

        /// <summary>
        /// The minimum overlay color when 'GenerateAveragingDebugImages' is set to 'true'.
        /// </summary>
        [StoreAsUser]
        [Category("Averaging")]
        [Description("The minimal overlay color when 'GenerateAveragingDebugImages' is set to 'true'.")]
        Color MinOverlayColor { get; set; }

        /// <summary>
        /// The overlay background clor when 'GenerateAveragingDebugImages' is set to 'true'.
        /// </summary>
        [StoreAsUser]
        [Category("Averaging")]
        [Description("The overlay background clor when 'GenerateAveragingDebugImages' is set to 'true'.")]
        Color BackgroundColor { get; set; }

        /// <summary>
        /// Averaging debug images will be generated when 'true' is assigned.
        /// </summary>
        [StoreAsUser]
        [Category("Averaging")]
        [Description("Averaging debug images will be generated when 'true' is assigned.")]
        bool GenerateAveragingDebugImages { get; set; }

        /// <summary>
        /// When 'true' is assigned, all inspections will take place on the averaged image (so far ignored by auto matrix detection).
        /// </summary>
        [StoreAsUser]
        [Category("Averaging")]
        [Description("When 'true' is assigned, all inspections will take place on the averaged image (so far ignored by auto matrix detection).")]
        bool AveragingMapAll { get; set; }

        /// <summary>
        /// When repeat count is one, the processed parts and reference basis are equal. Averaging requires the repeat count to slightly differ.
        /// In this case, the feature is turned on.
        /// </summary>
        [StoreAsUser]
        bool AutoDiscardReferenceRepeat { get; set; }
    }
}

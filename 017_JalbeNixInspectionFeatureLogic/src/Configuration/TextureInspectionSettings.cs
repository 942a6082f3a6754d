/*
 * Holds the texture zones' tuning values as fields with defaults. Each one is exposed through a
 * property whose setter goes through the private Set helper, so a real change raises one
 * notification and assigning the same value raises none. The Description texts give each setting
 * its explanation, and Types ties the class to the TextureInspection settings key.
 */
using System.Collections.Generic;
using System.ComponentModel;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration.Inspection;
using TubeContracts.DataClasses;
using TubeContracts.Enums.Inspection;

namespace JalbeNix.InspectionFeatureLogic.Configuration
{
    /// <summary>
    /// Settings of the texture inspection zones (SettingsType.TextureInspection): the zone settings
    /// of the first generation, plus the preprocessing (blur, top-hat or black-hat, binarisation,
    /// opening or closing) and the size limits of the blobs the segmentation keeps.
    /// </summary>
    [StoreIn(StoreIn.VersionControlled)]
    public class TextureInspectionSettings : ZoneInspectionSettingsGeneration0, ITextureInspectionSettings
    {
        /// <summary>
        /// The default size limits come from Size.GetSize with 3 and 100; by their descriptions,
        /// the area percentages below are read against these two sizes.
        /// </summary>
        private Size m_blobSizeMin = Size.GetSize(3);
        private Size m_blobSizeMax = Size.GetSize(100);
        /// <summary>
        /// With the defaults of 10 and 100, a blob keeps at least 10 percent of the smallest blob
        /// size and at most 100 percent of the largest.
        /// </summary>
        private double m_blobMinAreaInPercent = 10;
        private double m_blobMaxAreaInPercent = 100;
        /// <summary>
        /// This gray value threshold of 30 applies after the illumination correction.
        /// </summary>
        private int m_blobsLightTolerance = 30;
        /// <summary>
        /// A radius of 1 blurs lightly by default; setting it to 0 switches the blur off.
        /// </summary>
        private int m_blurRadius = 1;
        /// <summary>
        /// Starts true, so black-hat preprocessing is used until the setting is changed to top-hat.
        /// </summary>
        private bool m_isForegroundDarkOnBright = true;
        private int m_preprocessingErosionDilationRadius = 1;
        /// <summary>
        /// Both flags start false: background defects are kept and the registration runs on the
        /// images before preprocessing.
        /// </summary>
        private bool m_suppressBackgroundDefects;
        private bool m_applyRegistrationAfterPreprocessing;
        /// <summary>
        /// Starts at None, so no intermediate image is shown until one is selected.
        /// </summary>
        private SelectedTextureInspectionOverlayImage m_selectedOverlayImage = SelectedTextureInspectionOverlayImage.None;

        public override IEnumerable<SettingsType> Types => new[] { SettingsType.TextureInspection };

        [Description("Smallest blob (width x height) the segmentation keeps.")]
        public Size BlobSizeMin { get { return m_blobSizeMin; } set { Set(ref m_blobSizeMin, value, nameof(BlobSizeMin)); } }

        [Description("Largest blob (width x height) the segmentation keeps.")]
        public Size BlobSizeMax { get { return m_blobSizeMax; } set { Set(ref m_blobSizeMax, value, nameof(BlobSizeMax)); } }

        [Description("Smallest blob area, in percent of the smallest blob size.")]
        public double BlobMinAreaInPercent { get { return m_blobMinAreaInPercent; } set { Set(ref m_blobMinAreaInPercent, value, nameof(BlobMinAreaInPercent)); } }

        [Description("Largest blob area, in percent of the largest blob size.")]
        public double BlobMaxAreaInPercent { get { return m_blobMaxAreaInPercent; } set { Set(ref m_blobMaxAreaInPercent, value, nameof(BlobMaxAreaInPercent)); } }

        [Description("Gray value threshold of the binarisation after the illumination correction.")]
        public int BlobsLightTolerance { get { return m_blobsLightTolerance; } set { Set(ref m_blobsLightTolerance, value, nameof(BlobsLightTolerance)); } }

        [Description("Radius of the Gaussian blur before the preprocessing; 0 blurs nothing.")]
        public int BlurRadius { get { return m_blurRadius; } set { Set(ref m_blurRadius, value, nameof(BlurRadius)); } }

        [Description("If set, the texture is dark on a bright background (black-hat), else bright on dark (top-hat).")]
        public bool IsForegroundDarkOnBright { get { return m_isForegroundDarkOnBright; } set { Set(ref m_isForegroundDarkOnBright, value, nameof(IsForegroundDarkOnBright)); } }

        [Description("Radius of the structuring element of the preprocessing.")]
        public int PreprocessingErosionDilationRadius { get { return m_preprocessingErosionDilationRadius; } set { Set(ref m_preprocessingErosionDilationRadius, value, nameof(PreprocessingErosionDilationRadius)); } }

        [Description("If set, defects on the texture background are suppressed.")]
        public bool SuppressBackgroundDefects { get { return m_suppressBackgroundDefects; } set { Set(ref m_suppressBackgroundDefects, value, nameof(SuppressBackgroundDefects)); } }

        [Description("If set, the registration runs on the preprocessed images.")]
        public bool ApplyRegistrationAfterPreprocessing { get { return m_applyRegistrationAfterPreprocessing; } set { Set(ref m_applyRegistrationAfterPreprocessing, value, nameof(ApplyRegistrationAfterPreprocessing)); } }

        [Description("The intermediate image shown as the overlay.")]
        public SelectedTextureInspectionOverlayImage SelectedOverlayImage { get { return m_selectedOverlayImage; } set { Set(ref m_selectedOverlayImage, value, nameof(SelectedOverlayImage)); } }

        /// <summary>
        /// Comparison uses the type's default equality comparer, so for Size the result depends on
        /// how Size defines Equals. The field is stored before the name is announced, so listeners
        /// that read the property see the new value.
        /// </summary>
        private void Set<T>(ref T field, T value, string name)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                // The same notification call that TextInspectionSettings makes by hand in each of
                // its setters.
                NotifyPropertyChange(name);
            }
        }
    }
}

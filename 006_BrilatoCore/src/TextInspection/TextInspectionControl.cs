/*
 * Connects text inspection to the generic zone-processing framework. A single control instance
 * reads its settings from the service registry and creates TextInspectionZone objects. Each zone
 * builds a FeatureDetection over the reference buffer and its rectangle.
 */
using Brilato.Core.ImageProcessing;
using Brilato.Core.Inspection;
using JalbeNix.ServiceRegistry;
using System.Drawing;
using System.Xml.Serialization;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeSpeedBaseAlgorithms;

namespace Brilato.Core.TextInspection
{
    public class TextInspectionControl : ZoneProcessingControl<ITextInspectionSettings, TextInspectionZone>
    {
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static TextInspectionControl Instance => instance ?? (instance = new TextInspectionControl());
        private static TextInspectionControl instance;

        /// <summary>
        /// The 'as' cast yields null when the registry entry is not an ITextInspectionSettings.
        /// </summary>
        public override ITextInspectionSettings OriginalSettings
            => (ServiceExtensions.Settings[SettingsType.TextInspectionSettings] as ITextInspectionSettings);
        public bool BlurFirst => Settings.BlurFirst;
        /// <summary>
        /// True only while the control is active and the settings flag is set.
        /// </summary>
        public bool NeedsDefectSuppressionOnGridLines => IsActive && Settings.EnableDefectSuppressionOnGridLines;

        public override TextInspectionZone CreateZone(IExclusiveNativeBuffer reference, Rectangle r, WpfImage overlay)
            => new TextInspectionZone(reference, r, overlay);
    }

    public class TextInspectionZone : EnhancedInspectionZoneBase
    {
        public TextInspectionZone(IExclusiveNativeBuffer reference, Rectangle roi, WpfImage overlay = null)
            : base(reference, roi)
        {
            // overlay defaults to null and is passed on unchanged to FeatureDetection.
            this.FeatureDetection = new FeatureDetection(reference, roi, overlay);
        }

        public FeatureDetection FeatureDetection { get; private set; }
    }
}

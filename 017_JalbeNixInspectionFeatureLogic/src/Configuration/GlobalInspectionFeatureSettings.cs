using System.Collections.Generic;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Pattern;

namespace JalbeNix.InspectionFeatureLogic.Configuration
{
    /// <summary>
    /// Settings shared by all inspection features (SettingsType.GlobalInspectionFeature): whether
    /// the features' CSV result files (distance monitoring, feature control) are also written while
    /// the default job is loaded, and whether the zone editor shows calibrated images (zone
    /// rectangles are then converted between the calibrated and the camera frame).
    /// </summary>
    [StoreIn(StoreIn.System)]
    public class GlobalInspectionFeatureSettings : NotifyPropertyChanged, ISettings, IGlobalInspectionFeatureSettings
    {
        private bool m_StoreCsvResultsForDefaultJob;
        private bool m_UseCalibratedImagesInEditor;

        public IEnumerable<SettingsType> Types => new[] { SettingsType.GlobalInspectionFeature };

        /// <summary>
        /// Off: results of the default job are written only in production.
        /// </summary>
        public bool StoreCsvResultsForDefaultJob
        {
            get => m_StoreCsvResultsForDefaultJob;
            set => SetProperty(ref m_StoreCsvResultsForDefaultJob, value);
        }

        /// <summary>
        /// Off: the editor shows the camera images, and zones keep their coordinates.
        /// </summary>
        public bool UseCalibratedImagesInEditor
        {
            get => m_UseCalibratedImagesInEditor;
            set => SetProperty(ref m_UseCalibratedImagesInEditor, value);
        }
    }
}

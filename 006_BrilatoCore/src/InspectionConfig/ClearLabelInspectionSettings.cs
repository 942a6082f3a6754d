using System.Collections.Generic;

using JalbeNix.ServiceRegistry;

using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core.InspectionConfig
{
    /// <summary>
    /// Clear-label inspection (SettingsType.ClearLabelInspection): while enabled, the inspection
    /// service takes its erosion and dilation radii instead of those of the high-resolution defect
    /// settings, and the blob filter the clear-label recipes (HRDefectInspectionClearLabelSettings).
    /// Stored with the job, like the high-resolution defect settings whose radii it replaces.
    /// </summary>
    [StoreIn(StoreIn.UserStoragePath)]
    public class ClearLabelInspectionSettings : NotifyPropertyChanged, ISettings, IClearLabelInspectionSettings
    {
        /// <summary>
        /// The radii start as those of the high-resolution defect settings, so enabling the
        /// clear-label inspection alone changes only the blob recipe.
        /// </summary>
        private const int defaultRadius = 2;

        private bool m_IsEnabled;
        private int m_LiveImageDilationRadiusX = defaultRadius;
        private int m_LiveImageDilationRadiusY = defaultRadius;
        private int m_LiveImageErosionRadiusX = defaultRadius;
        private int m_LiveImageErosionRadiusY = defaultRadius;
        private int m_ReferenceImageDilationRadiusX = defaultRadius;
        private int m_ReferenceImageDilationRadiusY = defaultRadius;
        private int m_ReferenceImageErosionRadiusX = defaultRadius;
        private int m_ReferenceImageErosionRadiusY = defaultRadius;

        public IEnumerable<SettingsType> Types => new[] { SettingsType.ClearLabelInspection };

        public bool IsEnabled
        {
            get => m_IsEnabled;
            set => SetProperty(ref m_IsEnabled, value);
        }

        public int LiveImageDilationRadiusX
        {
            get => m_LiveImageDilationRadiusX;
            set => SetProperty(ref m_LiveImageDilationRadiusX, value);
        }

        public int LiveImageDilationRadiusY
        {
            get => m_LiveImageDilationRadiusY;
            set => SetProperty(ref m_LiveImageDilationRadiusY, value);
        }

        public int LiveImageErosionRadiusX
        {
            get => m_LiveImageErosionRadiusX;
            set => SetProperty(ref m_LiveImageErosionRadiusX, value);
        }

        public int LiveImageErosionRadiusY
        {
            get => m_LiveImageErosionRadiusY;
            set => SetProperty(ref m_LiveImageErosionRadiusY, value);
        }

        public int ReferenceImageDilationRadiusX
        {
            get => m_ReferenceImageDilationRadiusX;
            set => SetProperty(ref m_ReferenceImageDilationRadiusX, value);
        }

        public int ReferenceImageDilationRadiusY
        {
            get => m_ReferenceImageDilationRadiusY;
            set => SetProperty(ref m_ReferenceImageDilationRadiusY, value);
        }

        public int ReferenceImageErosionRadiusX
        {
            get => m_ReferenceImageErosionRadiusX;
            set => SetProperty(ref m_ReferenceImageErosionRadiusX, value);
        }

        public int ReferenceImageErosionRadiusY
        {
            get => m_ReferenceImageErosionRadiusY;
            set => SetProperty(ref m_ReferenceImageErosionRadiusY, value);
        }
    }
}

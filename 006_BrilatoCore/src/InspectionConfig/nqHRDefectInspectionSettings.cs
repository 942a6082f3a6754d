/*
 * Presents a keyed collection of nqHRDefectInspectionSetting entries as one settings object. Every
 * parameter property reads from and writes to SelectedSettingsSet, so the entry's own bounding and
 * change notification apply. Whichever entry is selected decides what all of them return. The
 * forwarding properties carry [XmlIgnore], so XmlSerializer skips them at this level. Recipe
 * defaults and legacy migration are passed on to the selected entry, and Clone produces a flat
 * CloneableHRInspectionSettings instead of another collection.
 */
namespace Brilato.Core.InspectionConfig
{
    using System;
    using System.Xml.Serialization;
    using JalbeNix.ServiceRegistry;
    using AuxiliaryFunctions;
    using TubeContracts.Configuration;
    using TubeContracts.Configuration.Inspection;
    using TubeContracts.Infrastructure;
    using TubeResources;

    /// <summary>
    /// A class to hold all the settings of HR inspection based on current recipe <see cref="nqHRDefectInspectionSetting.CoupledFiltering">CoupledFiltering</see>
    /// </summary>
    public class nqHRDefectInspectionSettings : nqBaseInspectionSettings<nqHRDefectInspectionSetting>, IHRDefectInspectionSetting, IHRDefectInspectionRecipe, IErosionDilationSettings, ICloneable
    {
        [XmlIgnore, ForceLogging]
        public bool CoupledFiltering
        {
            get { return SelectedSettingsSet.CoupledFiltering; }
            set { SelectedSettingsSet.CoupledFiltering = value; }
        }

        /// <summary>
        /// All the forwarding properties follow this pattern and do no checking of their own. An
        /// out-of-range write, such as 9 for a radius, is bounded by the entry, so reading it back
        /// returns 2, not 9.
        /// </summary>
        [XmlIgnore, ForceLogging]
        public int LiveImageDilationRadiusX
        {
            get { return SelectedSettingsSet.LiveImageDilationRadiusX; }
            set { SelectedSettingsSet.LiveImageDilationRadiusX = value; }
        }

        [XmlIgnore, ForceLogging]
        public int LiveImageDilationRadiusY
        {
            get { return SelectedSettingsSet.LiveImageDilationRadiusY; }
            set { SelectedSettingsSet.LiveImageDilationRadiusY = value; }
        }


        [XmlIgnore, ForceLogging]
        public int LiveImageErosionRadiusX
        {
            get { return SelectedSettingsSet.LiveImageErosionRadiusX; }
            set { SelectedSettingsSet.LiveImageErosionRadiusX = value; }
        }

        [XmlIgnore, ForceLogging]
        public int LiveImageErosionRadiusY
        {
            get { return SelectedSettingsSet.LiveImageErosionRadiusY; }
            set { SelectedSettingsSet.LiveImageErosionRadiusY = value; }
        }

        [XmlIgnore, ForceLogging]
        public int MinDensityInPercent
        {
            get { return SelectedSettingsSet.MinDensityInPercent; }
            set { SelectedSettingsSet.MinDensityInPercent = value; }
        }

        [XmlIgnore, ForceLogging]
        public int MinHeight
        {
            get { return SelectedSettingsSet.MinHeight; }
            set { SelectedSettingsSet.MinHeight = value; }
        }

        [XmlIgnore, ForceLogging]
        public int MinWidth
        {
            get { return SelectedSettingsSet.MinWidth; }
            set  { SelectedSettingsSet.MinWidth = value; }
        }

        [XmlIgnore, ForceLogging]
        public int OpenLoops
        {
            get { return SelectedSettingsSet.OpenLoops; }
            set { SelectedSettingsSet.OpenLoops = value; }
        }

        [XmlIgnore, ForceLogging]
        public int OpenNeighbourhood
        {
            get { return SelectedSettingsSet.OpenNeighbourhood; }
            set { SelectedSettingsSet.OpenNeighbourhood = value; }
        }

        [XmlIgnore, ForceLogging]
        public int ReferenceImageDilationRadiusX
        {
            get { return SelectedSettingsSet.ReferenceImageDilationRadiusX; }
            set { SelectedSettingsSet.ReferenceImageDilationRadiusX = value; }
        }

        [XmlIgnore, ForceLogging]
        public int ReferenceImageDilationRadiusY
        {
            get { return SelectedSettingsSet.ReferenceImageDilationRadiusY; }
            set { SelectedSettingsSet.ReferenceImageDilationRadiusY = value; }
        }

        [XmlIgnore, ForceLogging]
        public int ReferenceImageErosionRadiusX
        {
            get { return SelectedSettingsSet.ReferenceImageErosionRadiusX; }
            set { SelectedSettingsSet.ReferenceImageErosionRadiusX = value; }
        }

        [XmlIgnore, ForceLogging]
        public int ReferenceImageErosionRadiusY
        {
            get { return SelectedSettingsSet.ReferenceImageErosionRadiusY; }
            set { SelectedSettingsSet.ReferenceImageErosionRadiusY = value;; }
        }

        [XmlIgnore, ForceLogging]
        public int SnowLoops
        {
            get { return SelectedSettingsSet.SnowLoops; }
            set { SelectedSettingsSet.SnowLoops = value; }
        }

        [XmlIgnore, ForceLogging]
        public int SnowNeighbourhood
        {
            get { return SelectedSettingsSet.SnowNeighbourhood; }
            set { SelectedSettingsSet.SnowNeighbourhood = value; }
        }

        [XmlIgnore, ForceLogging]
        public int SplashLength
        {
            get { return SelectedSettingsSet.SplashLength; }
            set { SelectedSettingsSet.SplashLength = value; }
        }

        [XmlIgnore, ForceLogging]
        public int SplashLengthX
        {
            get { return SelectedSettingsSet.SplashLengthX; }
            set { SelectedSettingsSet.SplashLengthX = value; }
        }

        /// <summary>
        /// Sets all recipe-based parameters of the currently selected inspection based on current recipe.
        /// </summary>
        /// <param name="recipeKey">Key of the recipe.</param>
        public void SetRecipeDefaultValues(string recipeKey)
        {
            // Only the selected entry receives the recipe; the other keyed entries keep their
            // values.
            SelectedSettingsSet.SetRecipeDefaultValues(recipeKey);
        }

        /// <summary>
        /// Casts source to the keyed collection type with as and passes it to the collection
        /// overload on the selected entry. That overload migrates the entries of source, not the
        /// selected entry of this object. A source of any other type arrives there as null.
        /// </summary>
        public void HandleObsoleteSettings(IHRDefectInspectionSetting source)
        {
            SelectedSettingsSet.HandleObsoleteSettings(source as nqBaseInspectionSettings<nqHRDefectInspectionSetting>);
        }

        /// <summary>
        /// Returns a CloneableHRInspectionSettings rather than an nqHRDefectInspectionSettings, so
        /// a direct cast of the result back to this class throws InvalidCastException.
        /// </summary>
        public object Clone()
        {
            var clonedInspectionSettings = new CloneableHRInspectionSettings();
            // AssignFromOther receives this object and the new clone. The clone's auto-properties
            // do no bounding and raise no notification, so later writes to the clone are stored as
            // given and never reach the entries.
            AuxiliaryFunctions.Reflection.AssignFromOther(this, clonedInspectionSettings);

            return clonedInspectionSettings;
        }

        /// <summary>
        /// A flat property bag that implements the same three interfaces, plus a
        /// SelectedSettingsKey string.
        /// </summary>
        private class CloneableHRInspectionSettings : BaseSettingsClone,
            IHRDefectInspectionSetting, IHRDefectInspectionRecipe, IErosionDilationSettings
        {
            public string SelectedSettingsKey { get; set; }

            #region IHRDefectInspectionSetting

            // --- recipe settings
            public int MinWidth { get; set; }

            public int MinHeight { get; set; }

            public int SplashLength { get; set; }

            public int SplashLengthX { get; set; }

            public int MinDensityInPercent { get; set; }

            public bool CoupledFiltering { get; set; }

            #endregion IHRDefectInspectionSetting

            #region IHRDefectInspectionRecipe

            public int OpenLoops { get; set; }

            public int OpenNeighbourhood { get; set; }

            public int SnowLoops { get; set; }

            public int SnowNeighbourhood { get; set; }

            #endregion IHRDefectInspectionRecipe

            #region IErosionDialationSettings

            public int LiveImageDilationRadiusX { get; set; }

            public int LiveImageDilationRadiusY { get; set; }

            public int LiveImageErosionRadiusX { get; set; }

            public int LiveImageErosionRadiusY { get; set; }

            public int ReferenceImageDilationRadiusX { get; set; }

            public int ReferenceImageDilationRadiusY { get; set; }

            public int ReferenceImageErosionRadiusX { get; set; }

            public int ReferenceImageErosionRadiusY { get; set; }
            #endregion  IErosionDialationSettings

            /// <summary>
            /// Empty, so applying recipe defaults to a clone leaves its values unchanged.
            /// </summary>
            public void SetRecipeDefaultValues(string recipeKey)
            {
            }
        }
    }
}

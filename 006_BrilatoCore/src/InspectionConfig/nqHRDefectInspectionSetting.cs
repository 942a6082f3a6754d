/*
 * Holds one set of defect inspection parameters: size, density and splash thresholds, settings for
 * the open and snow shrink steps, and erosion and dilation radii for live and reference images.
 * Each int property setter bounds its input with AuxMath.LimitValue. Each setter stores the value
 * and raises a base-class change notification only when the bounded value differs from the stored
 * one. SetRecipeDefaultValues overwrites the size and density thresholds for a recipe key.
 * AssignAs copies a database-loaded instance field by field, then hands the radii to
 * HandleObsoleteSettings, which turns legacy single-value sizes into X/Y radius pairs.
 */
namespace Brilato.Core.InspectionConfig
{
    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;

    using JalbeNix.ServiceRegistry;

    using AuxiliaryFunctions;
    using AuxiliaryFunctions.Extensions;

    using TubeContracts.Configuration;
    using TubeContracts.Configuration.Inspection;
    using TubeContracts.Infrastructure;
    using TubeContracts.IO;
    using TubeResources;

    /// <summary>
    /// A class to hold all the settings of the inspection.
    /// </summary>
    public sealed class nqHRDefectInspectionSetting : nqBaseInspectionSetting, IHRDefectInspectionRecipe, IHRDefectInspectionSetting, IErosionDilationSettings, IAssignableSetting
    {
        #region contants

        /// <summary>
        /// Upper bound for all eight erosion and dilation radii and also their starting value, so a
        /// new instance begins at the widest allowed radius. Raising it widens what
        /// LimitErosionDilationRadius accepts and changes the default of every radius field.
        /// </summary>
        private const int maxErosionDilationRadius = 2;

        #endregion contants

        #region fields

        /// <summary>
        /// These legacy nested settings are public fields marked [DefaultValue(null)], which lets
        /// XmlSerializer leave them out of the output while they are null.
        /// </summary>
        [Obsolete("Moved to HRDefectInspectionMatrixSettings")]
        [DefaultValue(null)]
        public nqHRDefectInspectionSettingMatrix MatrixSettings;

        [Obsolete("Moved to HRDefectInspectionSecondarySettings")]
        [DefaultValue(null)]
        public nqHRDefectInspectionSettingSecondary SecondarySettings;

        /// <summary>
        /// MinDensityInPercent, MinHeight and MinWidth start at zero, the lowest value their
        /// setters allow, until SetRecipeDefaultValues or AssignAs sets them.
        /// </summary>
        private bool m_CoupledFiltering;
        private int m_MinDensityInPercent;
        private int m_MinHeight;
        private int m_MinWidth;
        private int m_ReferenceImageDilationRadiusX = maxErosionDilationRadius;
        private int m_ReferenceImageDilationRadiusY = maxErosionDilationRadius;
        private int m_ReferenceImageErosionRadiusX = maxErosionDilationRadius;
        private int m_ReferenceImageErosionRadiusY = maxErosionDilationRadius;
        private int m_LiveImageDilationRadiusX = maxErosionDilationRadius;
        private int m_LiveImageDilationRadiusY = maxErosionDilationRadius;
        private int m_LiveImageErosionRadiusX = maxErosionDilationRadius;
        private int m_LiveImageErosionRadiusY = maxErosionDilationRadius;
        /// <summary>
        /// The open and snow defaults of 1 loop and neighbourhood 4 lie inside their setter ranges.
        /// OpenLoops accepts 0, while SnowLoops starts its range at 1.
        /// </summary>
        private int m_OpenLoops = 1;
        private int m_OpenNeighbourhood = 4;
        private int m_SnowLoops = 1;
        private int m_SnowNeighbourhood = 4;
        private int m_SplashLength = 8;
        /// <summary>
        /// SplashLengthX starts at int.MaxValue, the top of its 0..int.MaxValue range. No recipe
        /// case changes it, so only an explicit assignment or AssignAs lowers it.
        /// </summary>
        private int m_SplashLengthX = int.MaxValue;

        #endregion fields

        #region Properties

        /// <summary>
        /// This is the only property stored without bounding. Like the others, it notifies only on
        /// an actual change, so assigning the current value raises no event.
        /// </summary>
        [Description("Should be filter parameter used together or not.")]
        public bool CoupledFiltering
        {
            get { return m_CoupledFiltering; }
            set
            {
                if (value != m_CoupledFiltering)
                {
                    m_CoupledFiltering = value;
                    base.NotifyPropertyChange("CoupledFiltering");
                }
            }
        }

        [Description("Minimum density of defect in percent. (= area of defect pixels / area of bounding rectangle)")]
        public int MinDensityInPercent
        {
            get { return m_MinDensityInPercent; }
            set
            {
                // The value is bounded to 0..100 before the comparison, so writing 150 when 100 is
                // already stored leaves the field unchanged and raises no notification.
                value = AuxMath.LimitValue(value, 0, 100);
                if (value != m_MinDensityInPercent)
                {
                    m_MinDensityInPercent = value;
                    base.NotifyPropertyChange("MinDensityInPercent");
                }
            }
        }

        [Description("Minimum height of defect.")]
        public int MinHeight
        {
            get { return m_MinHeight; }
            set
            {
                // Only the lower bound has effect here: negative input becomes 0, and any
                // non-negative int is kept as given.
                value = AuxMath.LimitValue(value, 0, int.MaxValue);
                if (value != m_MinHeight)
                {
                    m_MinHeight = value;
                    base.NotifyPropertyChange("MinHeight");
                }
            }
        }

        [Description("Minimum width of defect.")]
        public int MinWidth
        {
            get { return m_MinWidth; }
            set
            {
                value = AuxMath.LimitValue(value, 0, int.MaxValue);
                if (value != m_MinWidth)
                {
                    m_MinWidth = value;
                    base.NotifyPropertyChange("MinWidth");
                }
            }
        }

        [Description("Number of loops for \"open\" process step")]
        public int OpenLoops
        {
            get { return m_OpenLoops; }
            set
            {
                // Range is 0..3, so zero loops is accepted for this step, unlike SnowLoops whose
                // lower bound is 1. Writing 5 stores 3.
                value = AuxMath.LimitValue(value, 0, 3);
                if (value != m_OpenLoops)
                {
                    m_OpenLoops = value;
                    base.NotifyPropertyChange("OpenLoops");
                }
            }
        }


        [Description("Neighbourhood parameter for \"open\" process step")]
        public int OpenNeighbourhood
        {
            get { return m_OpenNeighbourhood; }
            set
            {
                // Bounded to 1..8, so 0 becomes 1 and 9 becomes 8.
                value = AuxMath.LimitValue(value, 1, 8);
                if (value != m_OpenNeighbourhood)
                {
                    m_OpenNeighbourhood = value;
                    base.NotifyPropertyChange("OpenNeighbourhood");
                }
            }
        }

        [Description("Number of loops for \"snow shrink\" process step.")]
        public int SnowLoops
        {
            get { return m_SnowLoops; }
            set
            {
                // Bounded to 1..3, and the field starts at 1, so at least one snow shrink loop is
                // always stored.
                value = AuxMath.LimitValue(value, 1, 3);
                if (value != m_SnowLoops)
                {
                    m_SnowLoops = value;
                    base.NotifyPropertyChange("SnowLoops");
                }
            }
        }

        [Description("Neighbourhood parameter for \"snow shrink\" process step.")]
        public int SnowNeighbourhood
        {
            get { return m_SnowNeighbourhood; }
            set
            {
                value = AuxMath.LimitValue(value, 1, 8);
                if (value != m_SnowNeighbourhood)
                {
                    m_SnowNeighbourhood = value;
                    base.NotifyPropertyChange("SnowNeighbourhood");
                }
            }
        }

        [Description("Minimum length of splashes in y direction.")]
        public int SplashLength
        {
            get { return m_SplashLength; }
            set
            {
                value = AuxMath.LimitValue(value, 0, int.MaxValue);
                if (value != m_SplashLength)
                {
                    m_SplashLength = value;
                    NotifyPropertyChange(nameof(SplashLength));
                }
            }
        }

        [Description("Minimum length of splashes in x direction.")]
        public int SplashLengthX
        {
            get { return m_SplashLengthX; }
            set
            {
                value = AuxMath.LimitValue(value, 0, int.MaxValue);
                if (value != m_SplashLengthX)
                {
                    m_SplashLengthX = value;
                    NotifyPropertyChange(nameof(SplashLengthX));
                }
            }
        }
        #endregion Properties

        /// <summary>
        /// Sets all recipe-based parameters.
        /// </summary>
        /// <param name="recipeKey">Key of the recipe.</param>
        public void SetRecipeDefaultValues(string recipeKey)
        {
            // Keys are compared, case-sensitively, with the member names of TubeRecipeTypes, such
            // as "SMALL". Any other key, including null, matches no case and leaves every value as
            // it was.
            switch (recipeKey)
            {
                case nameof(TubeRecipeTypes.SMALL):
                    // The chained assignment calls the setters of SplashLength, then MinHeight,
                    // then MinWidth, each with 4, and each raises its own notification if it
                    // changed. No recipe case touches CoupledFiltering, SplashLengthX, the loop
                    // and neighbourhood values, or the radii.
                    MinWidth = MinHeight = SplashLength = 4;
                    MinDensityInPercent = 70;
                    break;

                case nameof(TubeRecipeTypes.MEDIUM):
                    MinWidth = MinHeight = SplashLength = 8;
                    MinDensityInPercent = 70;
                    break;

                case nameof(TubeRecipeTypes.LARGE):
                    // LARGE raises the size thresholds to 12 and lowers the density threshold from
                    // 70 to 50.
                    MinWidth = MinHeight = SplashLength = 12;
                    MinDensityInPercent = 50;
                    break;
            }
        }

        /// <summary>
        /// Copies anything only for StoreIn.Database with a source of this same type. Any other
        /// destination, or a src of another type or null, returns without change. Values pass
        /// through the setters, so they are bounded again and a notification fires for each field
        /// that differs.
        /// </summary>
        public void AssignAs(object src, StoreIn destinationType)
        {
            switch (destinationType)
            {
                case StoreIn.Database:
                {
                    if (src is nqHRDefectInspectionSetting other)
                    {
                        CoupledFiltering = other.CoupledFiltering;
                        MinDensityInPercent = other.MinDensityInPercent;
                        MinHeight = other.MinHeight;
                        MinWidth = other.MinWidth;
                        OpenLoops = other.OpenLoops;
                        OpenNeighbourhood = other.OpenNeighbourhood;
                        SnowLoops = other.SnowLoops;
                        SnowNeighbourhood = other.SnowNeighbourhood;
                        SplashLength = other.SplashLength;
                        SplashLengthX = other.SplashLengthX;

                        // The radii are not copied above. This call takes them from other, either
                        // directly or, when other still carries a legacy size, by expanding that
                        // size into both X and Y.
                        HandleObsoleteSettings(other);
                    }

                    break;
                }
                default:
                    break;
            }
        }

        public void AssignHandler()
        {
            // nothing in particular to do after load
        }

        #region Erosion & Dilation

        [Description("Horizontal dilation radius for live image.")]
        public int LiveImageDilationRadiusX
        {
            get { return m_LiveImageDilationRadiusX; }
            set
            {
                value = LimitErosionDilationRadius(value);
                // The radius setters compare before notifying in the same way. Because of
                // LimitErosionDilationRadius, assigning 4 to a radius that is already 2 raises
                // nothing.
                if (m_LiveImageDilationRadiusX != value)
                {
                    m_LiveImageDilationRadiusX = value;
                    base.NotifyPropertyChange(nameof(LiveImageDilationRadiusX));
                }
            }
        }

        [Description("Vertical dilation radius for live image.")]
        public int LiveImageDilationRadiusY
        {
            get { return m_LiveImageDilationRadiusY; }
            set
            {
                value = LimitErosionDilationRadius(value);
                if (m_LiveImageDilationRadiusY != value)
                {
                    m_LiveImageDilationRadiusY = value;
                    base.NotifyPropertyChange(nameof(LiveImageDilationRadiusY));
                }
            }
        }

        [Description("Horizontal erosion size for live image.")]
        public int LiveImageErosionRadiusX
        {
            get { return m_LiveImageErosionRadiusX; }
            set
            {
                value = LimitErosionDilationRadius(value);
                if (m_LiveImageErosionRadiusX != value)
                {
                    m_LiveImageErosionRadiusX = value;
                    base.NotifyPropertyChange(nameof(LiveImageErosionRadiusX));
                }
            }
        }

        [Description("Vertical erosion size for live image.")]
        public int LiveImageErosionRadiusY
        {
            get { return m_LiveImageErosionRadiusY; }
            set
            {
                value = LimitErosionDilationRadius(value);
                if (m_LiveImageErosionRadiusY != value)
                {
                    m_LiveImageErosionRadiusY = value;
                    base.NotifyPropertyChange(nameof(LiveImageErosionRadiusY));
                }
            }
        }

        [Description("Horizontal dilation size for reference image.")]
        public int ReferenceImageDilationRadiusX
        {
            get { return m_ReferenceImageDilationRadiusX; }
            set
            {
                value = LimitErosionDilationRadius(value);
                if (m_ReferenceImageDilationRadiusX != value)
                {
                    m_ReferenceImageDilationRadiusX = value;
                    base.NotifyPropertyChange(nameof(ReferenceImageDilationRadiusX));
                }
            }
        }

        [Description("Vertical dilation size for reference image.")]
        public int ReferenceImageDilationRadiusY
        {
            get { return m_ReferenceImageDilationRadiusY; }
            set
            {
                value = LimitErosionDilationRadius(value);
                if (m_ReferenceImageDilationRadiusY != value)
                {
                    m_ReferenceImageDilationRadiusY = value;
                    base.NotifyPropertyChange(nameof(ReferenceImageDilationRadiusY));
                }
            }
        }

        [Description("Horizontal erosion size for reference image.")]
        public int ReferenceImageErosionRadiusX
        {
            get { return m_ReferenceImageErosionRadiusX; }
            set
            {
                value = LimitErosionDilationRadius(value);
                if (value != m_ReferenceImageErosionRadiusX)
                {
                    m_ReferenceImageErosionRadiusX = value;
                    base.NotifyPropertyChange(nameof(ReferenceImageErosionRadiusX));
                }
            }
        }

        [Description("Vertical erosion size for reference image.")]
        public int ReferenceImageErosionRadiusY
        {
            get { return m_ReferenceImageErosionRadiusY; }
            set
            {
                value = LimitErosionDilationRadius(value);
                if (value != m_ReferenceImageErosionRadiusY)
                {
                    m_ReferenceImageErosionRadiusY = value;
                    base.NotifyPropertyChange(nameof(ReferenceImageErosionRadiusY));
                }
            }
        }

        /// <summary>
        /// These legacy single-value sizes are read only by HandleObsoleteSettings. After migration
        /// they are set back to null, so with [DefaultValue(null)] XmlSerializer leaves them out.
        /// </summary>
        [Obsolete("Use LiveImageDilationRadius instead.")]
        [DefaultValue(null)]
        public int? LiveImageDilationSize { get; set; }

        [Obsolete("Use LiveImageErosionRadius instead.")]
        [DefaultValue(null)]
        public int? LiveImageErosionSize { get; set; }

        [Obsolete("Use ReferenceImageDilationRadius instead.")]
        [DefaultValue(null)]
        public int? ReferenceImageDilationSize { get; set; }

        [Obsolete("Use ReferenceImageErosionRadius instead.")]
        [DefaultValue(null)]
        public int? ReferenceImageErosionSize { get; set; }

        /// <summary>
        /// Shared bounding for all eight radius setters, to 0..maxErosionDilationRadius, so -1
        /// becomes 0 and 5 becomes 2.
        /// </summary>
        private static int LimitErosionDilationRadius(int radius)
        {
            return AuxMath.LimitValue(radius, 0, maxErosionDilationRadius);
        }

        #endregion

        /// <summary>
        /// Migrates every keyed entry in place, converting each entry's own legacy sizes.
        /// </summary>
        public void HandleObsoleteSettings(nqBaseInspectionSettings<nqHRDefectInspectionSetting> src)
        {
            // Looks up each entry of src by key and lets it migrate from itself. The instance this
            // method is called on is never read or written, so only src's entries change.
            foreach (string key in src.Keys)
            {
                // A null entry is skipped.
                nqHRDefectInspectionSetting entry = src[key];
                entry?.HandleObsoleteSettings(entry);
            }
        }

        /// <summary>
        /// Copies the four erosion and dilation pairs from source into this instance, one pair at a
        /// time. For each pair a legacy size on source takes precedence: it is written to both X
        /// and Y and then cleared on this instance. Without a legacy size, the X and Y radii of
        /// source are copied as they are. A null source changes nothing, and a call with itself as
        /// source just converts its own legacy sizes.
        /// </summary>
        public void HandleObsoleteSettings(nqHRDefectInspectionSetting source)
        {
            if (source != null)
            {
                nqHRDefectInspectionSetting other = source;

                // The legacy value is first copied onto this instance, so the HasValue test below
                // sees what source carried.
                LiveImageDilationSize = other.LiveImageDilationSize;
                if (LiveImageDilationSize.HasValue)
                {
                    // Worked example: a legacy size of 3 is passed to the Y setter and then to the
                    // X setter, and both bound it to 2. Clearing the legacy value afterwards means
                    // a repeat call finds no size and copies the radii instead.
                    this.LiveImageDilationRadiusX = LiveImageDilationRadiusY = LiveImageDilationSize.Value;
                    LiveImageDilationSize = null;
                }
                else
                {
                    // Without a legacy size the radii go through the bounding setters. When source
                    // is this instance, nothing changes.
                    this.LiveImageDilationRadiusX = other.LiveImageDilationRadiusX;
                    this.LiveImageDilationRadiusY = other.LiveImageDilationRadiusY;
                }

                // The erosion pair and both reference image pairs below follow the same
                // legacy-first rule as the live dilation pair.
                LiveImageErosionSize = other.LiveImageErosionSize;
                if (LiveImageErosionSize.HasValue)
                {
                    this.LiveImageErosionRadiusX = LiveImageErosionRadiusY = LiveImageErosionSize.Value;
                    LiveImageErosionSize = null;
                }
                else
                {
                    this.LiveImageErosionRadiusX = other.LiveImageErosionRadiusX;
                    this.LiveImageErosionRadiusY = other.LiveImageErosionRadiusY;
                }

                ReferenceImageDilationSize = other.ReferenceImageDilationSize;
                if (ReferenceImageDilationSize.HasValue)
                {
                    this.ReferenceImageDilationRadiusX = ReferenceImageDilationRadiusY = ReferenceImageDilationSize.Value;
                    ReferenceImageDilationSize = null;
                }
                else
                {
                    this.ReferenceImageDilationRadiusX = other.ReferenceImageDilationRadiusX;
                    this.ReferenceImageDilationRadiusY = other.ReferenceImageDilationRadiusY;
                }

                ReferenceImageErosionSize = other.ReferenceImageErosionSize;
                if (ReferenceImageErosionSize.HasValue)
                {
                    this.ReferenceImageErosionRadiusX = ReferenceImageErosionRadiusY = ReferenceImageErosionSize.Value;
                    ReferenceImageErosionSize = null;
                }
                else
                {
                    this.ReferenceImageErosionRadiusX = other.ReferenceImageErosionRadiusX;
                    this.ReferenceImageErosionRadiusY = other.ReferenceImageErosionRadiusY;
                }
            }
        }
    }
}

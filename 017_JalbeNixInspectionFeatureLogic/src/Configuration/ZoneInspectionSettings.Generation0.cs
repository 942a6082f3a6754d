/*
 * Holds the tunable settings for one kind of inspection zone: tolerances, grid and registration
 * geometry, morphology, registration quality checks and corner detection, each starting from the
 * defaults in its field. Every property setter stores the value and raises PropertyChanged only
 * when it differs from the stored one. AssignHandler wires the nested tolerance and size objects
 * so that an edit inside one of them is re-raised under the owning property's name. Initialize
 * looks up the general inspection settings in the shared Settings registry and relays their
 * EnableBlurring changes as GlobalInspectionBlurringEnabled. Derived classes supply Types.
 */
using JalbeNix.ServiceRegistry;
using System.ComponentModel;

using TubeContracts.DataClasses;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace JalbeNix.InspectionFeatureLogic.Configuration
{
    public abstract class ZoneInspectionSettingsGeneration0 : IInitializableSettings, ISettings, INotifyPropertyChanged, IZoneInspectionSettingsGeneration0
    {
        /// <summary>
        /// Derived classes report the SettingsType keys this instance answers to; the base class
        /// never reads this list itself.
        /// </summary>
        public abstract System.Collections.Generic.IEnumerable<SettingsType> Types { get; }

        /// <summary>
        /// Zones of this type start disabled until IsEnabled is set.
        /// </summary>
        protected bool m_isEnabled;
        /// <summary>
        /// The default light tolerance is 0.08 on each channel, twice the 0.04 default for color
        /// tolerances below.
        /// </summary>
        protected InspectionTolerance m_lightTolerances = new InspectionTolerance() { Red = 0.08, Green = 0.08, Blue = 0.08 };
        protected InspectionTolerance m_colorTolerances = new InspectionTolerance() { Red = 0.04, Green = 0.04, Blue = 0.04 };
        protected Size m_gridSize = Size.GetSize(150, 30);
        protected Size m_registrationBoxSize = Size.GetSize(32);
        protected Size m_registrationSearchRadius = Size.GetSize(7);
        protected int m_erosionSize = 1;
        protected int m_dilationSize = 1;
        protected bool m_applyBlurring = true;
        protected bool m_enableBadRegistrationSuppressionExtreme = true;
        protected bool m_enableDefectSuppressionOnGridLines = false;
        protected bool m_enableBadRegistrationSuppressionVoting = true;
        /// <summary>
        /// With the defaults here (at least 1 vote, an offset difference of at most 1, a voting
        /// window radius of 1), a grid keeps its registration offset once at least one neighbour
        /// inside the window agrees within 1, as the EnableBadRegistrationSuppressionVoting
        /// description sets out.
        /// </summary>
        protected int m_minimumVotesAcceptanceThreshold = 1;
        protected int m_maximumAcceptableRegOffsetDifferenceForGrids = 1;
        protected Size m_votingWindowRadiusSize = Size.GetSize(1);
        protected int m_zoneOpacity = 30;
        protected bool m_enableDownSamplingRegistration = false;
        protected bool m_useSSD = true;

        /// <summary>
        /// These fields back the Corners* properties; the Harris free parameter only matters when
        /// the Harris detector is chosen.
        /// </summary>
        protected int m_cornersMaxNumber = 10000;
        protected double m_cornersQualityLevel = 0.05;
        protected double m_cornersMinDistance = 10.0;
        protected int m_cornersAverageBlockSize = 3;
        protected bool m_cornersUseHarrisDetector = false; //if false, GoodFeaturesToTrack is used.
        protected double m_cornersFreeParameterHarrisDetector = 0.04; //only for Harris

        /// <summary>
        /// Stays null until Initialize finds the general inspection settings;
        /// GlobalInspectionBlurringEnabled reads through it with no null check, so reading that
        /// property before a successful Initialize throws a NullReferenceException.
        /// </summary>
        protected IInspectionSettings m_InspectionSettings = null;

        #region Handler

        /// <summary>
        /// Subscribes to the tolerance and size objects held in the fields at the moment of the
        /// call. An object later assigned through a setter is not subscribed unless this method
        /// runs again, and each extra call adds one more subscription to the objects still held, so
        /// a change inside them is then reported once per call.
        /// </summary>
        public void AssignHandler()
        {
            m_lightTolerances.ChainedPropertyChanged += OnLightTolerancesPropertyChanged;
            m_colorTolerances.ChainedPropertyChanged += OnColorTolerancesPropertyChanged;
            m_gridSize.ChainedPropertyChanged += OnGridSizePropertyChanged;
            m_registrationBoxSize.ChainedPropertyChanged += OnRegistrationBoxSizePropertyChanged;
            m_registrationSearchRadius.ChainedPropertyChanged += OnRegistrationSearchRadiusPropertyChanged;
            m_votingWindowRadiusSize.ChainedPropertyChanged += OnVotingWindowRadiusSizePropertyChanged;
        }

        /// <summary>
        /// Each relay ignores the sender and the inner property name and raises PropertyChanged for
        /// the owning property, so a listener bound to LightTolerances refreshes when only one RGB
        /// channel changes inside it.
        /// </summary>
        private void OnLightTolerancesPropertyChanged(object sender, PropertyChangedEventArgs e) { NotifyPropertyChange(nameof(LightTolerances)); }
        private void OnColorTolerancesPropertyChanged(object sender, PropertyChangedEventArgs e) { NotifyPropertyChange(nameof(ColorTolerances)); }
        private void OnGridSizePropertyChanged(object sender, PropertyChangedEventArgs e) { NotifyPropertyChange(nameof(GridSize)); }
        private void OnRegistrationBoxSizePropertyChanged(object sender, PropertyChangedEventArgs e) { NotifyPropertyChange(nameof(RegistrationBoxSize)); }
        private void OnRegistrationSearchRadiusPropertyChanged(object sender, PropertyChangedEventArgs e) { NotifyPropertyChange(nameof(RegistrationSearchRadius)); }
        private void OnVotingWindowRadiusSizePropertyChanged(object sender, PropertyChangedEventArgs e) { NotifyPropertyChange(nameof(VotingWindowRadiusSize)); }

        #endregion

        #region ZoneDefectDetectionSettings Members

        [Description("If set, enables this type of inspection zones.")]
        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                // Assigning the value already stored raises nothing, so a bound editor writing
                // back an unchanged value does not set off another round of notifications.
                if (value != m_isEnabled)
                {
                    m_isEnabled = value;
                    NotifyPropertyChange(nameof(IsEnabled));
                }
            }
        }

        [Description("Defines light telerance for each RGB channels.")]
        public InspectionTolerance LightTolerances
        {
            get { return m_lightTolerances; }
            set
            {
                // The new tolerance object replaces the old one without any ChainedPropertyChanged
                // subscription being moved over; only this assignment itself is reported.
                if (value != m_lightTolerances)
                {
                    m_lightTolerances = value;
                    NotifyPropertyChange(nameof(LightTolerances));
                }
            }
        }

        [Description("Defines color telerance for each RGB channels.")]
        public InspectionTolerance ColorTolerances
        {
            get { return m_colorTolerances; }
            set
            {
                if (value != m_colorTolerances)
                {
                    m_colorTolerances = value;
                    NotifyPropertyChange(nameof(ColorTolerances));
                }
            }
        }

        [Description("Defines width and height of grid rectangles for inspection zones. Each inspection zone will be divided into grids(like a chess board) and one registration zone will be assigned to each grid.")]
        public Size GridSize
        {
            get { return m_gridSize; }
            set
            {
                // The comparison here uses whatever equality the != operator resolves to for Size,
                // which decides whether handing in an equal but separate Size object counts as a
                // change.
                if (value != m_gridSize)
                {
                    m_gridSize = value;
                    NotifyPropertyChange(nameof(GridSize));
                }
            }
        }

        [Description("Defines width and height for each registration rectangle of each grid of a text inspection zone.")]
        public Size RegistrationBoxSize
        {
            get { return m_registrationBoxSize; }
            set
            {
                if (value != m_registrationBoxSize)
                {
                    m_registrationBoxSize = value;
                    NotifyPropertyChange(nameof(RegistrationBoxSize));
                }
            }
        }

        [Description("Defines the search radius for each registration rectangle of each grid of a text inspection zone.")]
        public Size RegistrationSearchRadius
        {
            get { return m_registrationSearchRadius; }
            set
            {
                if (value != m_registrationSearchRadius)
                {
                    m_registrationSearchRadius = value;
                    NotifyPropertyChange(nameof(RegistrationSearchRadius));
                }
            }
        }

        [Description("Defines horizontal and vertical erosion radius in terms of pixels for a text inspection zone.")]
        public int ErosionSize
        {
            get { return m_erosionSize; }
            set
            {
                if (value != m_erosionSize)
                {
                    m_erosionSize = value;
                    NotifyPropertyChange(nameof(ErosionSize));
                }
            }
        }

        [Description("Defines horizontal and vertical dilation radius in terms of pixels for a text inspection zone.")]
        public int DilationSize
        {
            get { return m_dilationSize; }
            set
            {
                if (value != m_dilationSize)
                {
                    m_dilationSize = value;
                    NotifyPropertyChange(nameof(DilationSize));
                }
            }
        }

        [Description("If set, the reference and live images will be blurred by using a 3x3 window for a text inspection zone.")]
        public bool ApplyBlurring
        {
            get { return m_applyBlurring; }
            set
            {
                if (value != m_applyBlurring)
                {
                    m_applyBlurring = value;
                    NotifyPropertyChange(nameof(ApplyBlurring));
                }
            }
        }

        /// <summary>
        /// According to its description, this check discards a grid's offset only when both the
        /// horizontal and the vertical offset equal RegistrationSearchRadius, that is, when the
        /// best match sits at the corner of the search area.
        /// </summary>
        [Description("Quality check for accepting/discarding calculated registration offsets for each grid. Calculated horizontal and vertical registration offsets will be discarded if both are equal to the parameter 'RegistrationSearchRadius'.")]
        public bool EnableBadRegistrationSuppressionExtreme
        {
            get { return m_enableBadRegistrationSuppressionExtreme; }
            set
            {
                if (value != m_enableBadRegistrationSuppressionExtreme)
                {
                    m_enableBadRegistrationSuppressionExtreme = value;
                    NotifyPropertyChange(nameof(EnableBadRegistrationSuppressionExtreme));
                }
            }
        }

        /// <summary>
        /// This check combines VotingWindowRadiusSize, MaximumAcceptableRegOffsetDifferenceForGrids
        /// and MinimumVotesAcceptanceThreshold; changing any one of the three changes which offsets
        /// survive the vote.
        /// </summary>
        [Description("Quality check for accepting/discarding calculated registration offsets for each grid. If set for text inspection zones, calculated registration offsets will be discarded if they do have enough votes.\nThe area around each grid within radius of VotingWindowRadiusSize will be considered. Each neighboring grid with the calculated offset within the MaximumAcceptableRegOffsetDifferenceForGrids adds one vote.\nif the final number of collected votes for current grid is less than MinimumVotesAcceptanceThreshold, then the calculated registration offset for this grid will be discarded.")]
        public bool EnableBadRegistrationSuppressionVoting
        {
            get { return m_enableBadRegistrationSuppressionVoting; }
            set
            {
                if (value != m_enableBadRegistrationSuppressionVoting)
                {
                    m_enableBadRegistrationSuppressionVoting = value;
                    NotifyPropertyChange(nameof(EnableBadRegistrationSuppressionVoting));
                }
            }
        }

        [Description("See discription for EnableBadRegistrationSuppressionVoting.")]
        public Size VotingWindowRadiusSize
        {
            get { return m_votingWindowRadiusSize; }
            set
            {
                if (value != m_votingWindowRadiusSize)
                {
                    m_votingWindowRadiusSize = value;
                    NotifyPropertyChange(nameof(VotingWindowRadiusSize));
                }
            }
        }

        [Description("See discription for EnableBadRegistrationSuppressionVoting.")]
        public int MinimumVotesAcceptanceThreshold
        {
            get { return m_minimumVotesAcceptanceThreshold; }
            set
            {
                if (value != m_minimumVotesAcceptanceThreshold)
                {
                    m_minimumVotesAcceptanceThreshold = value;
                    NotifyPropertyChange(nameof(MinimumVotesAcceptanceThreshold));
                }
            }
        }

        [Description("See discription for EnableBadRegistrationSuppressionVoting.")]
        public int MaximumAcceptableRegOffsetDifferenceForGrids
        {
            get { return m_maximumAcceptableRegOffsetDifferenceForGrids; }
            set
            {
                if (value != m_maximumAcceptableRegOffsetDifferenceForGrids)
                {
                    m_maximumAcceptableRegOffsetDifferenceForGrids = value;
                    NotifyPropertyChange(nameof(MaximumAcceptableRegOffsetDifferenceForGrids));
                }
            }
        }

        [Description("If enabled, found defects(on the grid lines) by the inspection module will be discarded.")]
        public bool EnableDefectSuppressionOnGridLines
        {
            get { return m_enableDefectSuppressionOnGridLines; }
            set
            {
                if (value != m_enableDefectSuppressionOnGridLines)
                {
                    m_enableDefectSuppressionOnGridLines = value;
                    NotifyPropertyChange(nameof(EnableDefectSuppressionOnGridLines));
                }
            }
        }

        /// <summary>
        /// Unlike the other settings, ZoneOpacity carries no Description attribute; its default of
        /// 30 comes from m_zoneOpacity.
        /// </summary>
        public int ZoneOpacity
        {
            get { return m_zoneOpacity; }
            set
            {
                if (value != m_zoneOpacity)
                {
                    m_zoneOpacity = value;
                    NotifyPropertyChange(nameof(ZoneOpacity));
                }
            }
        }

        [Description("If enabled, 2x2 downsampling registration will be activated for each grid.")]
        public bool EnableDownSamplingRegistration
        {
            get { return m_enableDownSamplingRegistration; }
            set
            {
                if (value != m_enableDownSamplingRegistration)
                {
                    m_enableDownSamplingRegistration = value;
                    NotifyPropertyChange(nameof(EnableDownSamplingRegistration));
                }
            }
        }

        [Description("If enabled, Sum of Squared Differences(SSD) as a registration method for each grid. Otherwise Sum of Absolute Differences(SAD) will be used.")]
        public bool UseSSD
        {
            get { return m_useSSD; }
            set
            {
                if (value != m_useSSD)
                {
                    m_useSSD = value;
                    NotifyPropertyChange(nameof(UseSSD));
                }
            }
        }

        [Description("Maximum number of candidate corners to be found for grid registration.")]
        public int CornersMaxNumber
        {
            get { return m_cornersMaxNumber; }
            set
            {
                if (value != m_cornersMaxNumber)
                {
                    m_cornersMaxNumber = value;
                    NotifyPropertyChange(nameof(CornersMaxNumber));
                }
            }
        }

        [Description("A value between 0-1, which denotes the minimum quality of corner below which everyone is rejected.")]
        public double CornersQualityLevel
        {
            get { return m_cornersQualityLevel; }
            set
            {
                // The double is compared exactly, so any difference at all, even one from
                // rounding, counts as a change and raises a notification.
                if (value != m_cornersQualityLevel)
                {
                    m_cornersQualityLevel = value;
                    NotifyPropertyChange(nameof(CornersQualityLevel));
                }
            }
        }

        [Description("Minimum euclidean distance between corners detected.")]
        public double CornersMinDistance
        {
            get { return m_cornersMinDistance; }
            set
            {
                if (value != m_cornersMinDistance)
                {
                    m_cornersMinDistance = value;
                    NotifyPropertyChange(nameof(CornersMinDistance));
                }
            }
        }

        [Description("Size of an average block for computing a derivative covariation matrix over each pixel neighborhood.")]
        public int CornersAverageBlockSize
        {
            get { return m_cornersAverageBlockSize; }
            set
            {
                if (value != m_cornersAverageBlockSize)
                {
                    m_cornersAverageBlockSize = value;
                    NotifyPropertyChange(nameof(CornersAverageBlockSize));
                }
            }
        }

        [Description("If enabled, a Harris detector will be used for corner detection. Otherwise 'Good Feature to Track detector'")]
        public bool CornersUseHarrisDetector
        {
            get { return m_cornersUseHarrisDetector; }
            set
            {
                if (value != m_cornersUseHarrisDetector)
                {
                    m_cornersUseHarrisDetector = value;
                    NotifyPropertyChange(nameof(CornersUseHarrisDetector));
                }
            }
        }

        [Description("Free parameter used by the Harris detector if CornersUseHarrisDetector is set to true. ")]
        public double CornersFreeParameterHarrisDetector
        {
            get { return m_cornersFreeParameterHarrisDetector; }
            set
            {
                if (value != m_cornersFreeParameterHarrisDetector)
                {
                    m_cornersFreeParameterHarrisDetector = value;
                    NotifyPropertyChange(nameof(CornersFreeParameterHarrisDetector));
                }
            }
        }

        /// <summary>
        /// Holds no value of its own and reads the general inspection settings on every access;
        /// change notifications for it come only from OnInspectionSettingsPropertyChanged.
        /// </summary>
        public bool GlobalInspectionBlurringEnabled { get { return m_InspectionSettings.EnableBlurring; } }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Starting with an empty handler means the event has at least one subscriber from
        /// construction on, so raising it with no outside listeners simply calls that empty
        /// handler.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// Every call in this class passes the property name explicitly through nameof; the
        /// CallerMemberName default only applies to a call made without an argument, where the
        /// calling member's name is used instead.
        /// </summary>
        protected void NotifyPropertyChange([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        #endregion

        /// <summary>
        /// Stays false if the registry has no entry for the general inspection settings or returns
        /// an object that does not implement IInspectionSettings, in which case Initialize can
        /// simply be called again.
        /// </summary>
        public bool Initialized { get { return m_InspectionSettings != null; } }

        /// <summary>
        /// Each call overwrites m_InspectionSettings and, when the lookup succeeds, attaches
        /// another handler to the fetched object without detaching the handler from any earlier
        /// one, so repeated calls can relay the same change more than once.
        /// </summary>
        public void Initialize()
        {
            // The as cast turns a missing entry or an entry of the wrong type into null instead of
            // throwing, which is what keeps Initialized false in those cases.
            m_InspectionSettings = Settings[SettingsType.InspectionFeature_InspectionGeneral] as IInspectionSettings;
            if (m_InspectionSettings != null)
                m_InspectionSettings.PropertyChanged += OnInspectionSettingsPropertyChanged;
        }

        private void OnInspectionSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only EnableBlurring is relayed, because it is the one general setting this class
            // exposes; changes to any other general property raise nothing here.
            if (e.PropertyName == nameof(IInspectionSettings.EnableBlurring))
                NotifyPropertyChange(nameof(GlobalInspectionBlurringEnabled));
        }
    }
}

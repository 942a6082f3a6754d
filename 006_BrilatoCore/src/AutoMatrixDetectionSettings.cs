using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeContracts.IO;

namespace Brilato.Core
{
    /// <summary>
    /// Implementation of the IZoneProcessingAutoMatrixDetectionSystemSettings.
    /// </summary>
    [StoreIn(StoreIn.CoreSettings)]
    public class AutoMatrixDetectionSettings : IInitializableSettings, IZoneProcessingAutoMatrixDetectionSystemSettings
    {
		/// <summary>
		/// Kept only here and exposed through a getter with no setter, so the UI cannot change it;
		/// the clone still copies it through its own settable property.
		/// </summary>
		int contourNeighbourhoodDetectionMaximumDistanceInPixel = 10;
        /// <summary>
        /// Stays null until Initialize finds the hardware settings; MinimumLabelWidthInPixel reads
        /// through it, so that property throws a null reference before initialization.
        /// </summary>
        private IHardwareSettings m_HardwareSettings = null;
        private int labelTopShiftInPixel = 0;
        private bool labelTopCorrectionEnabled = true;
        private bool laneDetectionEnabled = true;
        private bool labelExtractionBlobExclusionCriterionWidthOrHeight = false;
        private int labelExtractionBlobMinimumSize = 50;
        private bool enabled = true;
        private double continuousLineQualityPercentage = 0.8;
        private int minimumLabelWidthInMillimeter = 20;
        private bool contourProcessing = false;
        /// <summary>
        /// This default of 20 lies inside the default range of 10 to 240; the setter clamps only
        /// new assignments, so stored files can carry values outside the range.
        /// </summary>
        private byte thresholdAsGrayValue = 20;
        private byte minimumMatrixDetectionThresholdInGrayValues = 10;
        private byte maximumMatrixDetectionThresholdInGrayValues = 240;
        private int expansionSizeInPixel = 3;
        private int fillingHoleSizeInPixel = 3;
        private bool boundaryDetectionEnabled = false;
        private bool webDetectionEnabled = false;
        private int updateDelay_ms = 500;
        /// <summary>
        /// Auto matrix areas are mapped to the failing zone type unless the user chooses another.
        /// </summary>
        private ZoneType zoneType = ZoneType.Fail;
        private double equidistanceLaneTolerance = 0.1;

        #region Public Properties

		/// <summary>
		/// The zone type to which the auto matrix area should be mapped during inspection.
		/// </summary>
		[Description("The zone type to which the auto matrix area should be mapped during inspection.")]
        public ZoneType ZoneType
        {
            get
            {
                return zoneType;
            }
            set
            {
                if (zoneType != value)
                {
                    zoneType = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// If set to 'true', the auto matrix detection is enabled.
        /// </summary>
        [Description("If set to 'true', the auto matrix detection is enabled.")]
        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                if (enabled != value)
                {
                    enabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Determines how many percent of a detected horizontal or vertical pass through the image is required to consider it as complete (considered for lane detection and label top correction, as well.
        /// </summary>
        [Description("Determines how many percent of a detected horizontal or vertical pass through the image is required to consider it as complete (considered for lane detection and label top correction, as well.")]
        public double ContinuousLineQualityPercentage
        {
            get
            {
                return continuousLineQualityPercentage;
            }
            set
            {
                if (continuousLineQualityPercentage != value)
                {
                    continuousLineQualityPercentage = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Determines the minimum width of a label in millimeter.
        /// </summary>
        [Description("Determines the minimum width of a label in millimeter.")]
        public int MinimumLabelWidthInMillimeter
        {
            get { return minimumLabelWidthInMillimeter; }
            set
            {
                if (minimumLabelWidthInMillimeter != value)
                {
                    minimumLabelWidthInMillimeter = value;
                    // The pixel width is derived from this value, so listeners of
                    // MinimumLabelWidthInPixel are notified as well, since that property has no
                    // setter that would raise the event itself.
                    NotifyPropertyChange(); NotifyPropertyChange(nameof(MinimumLabelWidthInPixel));
                }
            }
        }

        /// <summary>
        /// Gets the minimum width of a label in pixel derived from 'MinimumLabelWidthInMillimeter'.
        /// </summary>
        [XmlIgnore]
        public int MinimumLabelWidthInPixel => (int)(minimumLabelWidthInMillimeter / m_HardwareSettings.StripeCameraResolutionMM);

        /// <summary>
        /// Determines how many millimeters the deviation between the largest and smallest detected distance of two lane separators is allowed to be, to rate all lanes still as equidistant.)
        /// </summary>
        [Description("Determines how many millimeters the deviation between the largest and smallest detected distance of two lane separators is allowed to be, to rate all lanes still as equidistant.)")]
        public double EquidistanceLaneTolerance
        {
            get
            {
                return equidistanceLaneTolerance;
            }
            set
            {
                if (equidistanceLaneTolerance != value)
                {
                    equidistanceLaneTolerance = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Can be used to add a constant vertical offset to the label top detection.
        /// </summary>
        [Description("Can be used to add a constant vertical offset to the label top detection.")]
        public int LabelTopShiftInPixel
        {
            get
            {
                return labelTopShiftInPixel;
            }
            set
            {
                if (labelTopShiftInPixel != value)
                {
                    labelTopShiftInPixel = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Determines the label top correction vertical shift.
        /// </summary>
        public int LabelTopCorrectionMinimumVerticalShiftInPixel => 0;

        /// <summary>
        /// Determines whether the label top correction is enabled.
        /// </summary>
        [Description("Determines whether the label top correction is enabled.")]
        public bool LabelTopCorrectionEnabled
        {
            get
            {
                return labelTopCorrectionEnabled;
            }
            set
            {
                if (labelTopCorrectionEnabled != value)
                {
                    labelTopCorrectionEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Determines whether the lane detection is enabled.
        /// </summary>
        [Description("Determines whether the lane detection is enabled.")]
        public bool LaneDetectionEnabled
        {
            get
            {
                return laneDetectionEnabled;
            }
            set
            {
                if (laneDetectionEnabled != value)
                {
                    laneDetectionEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Determines the auto matrix detection threshold as gray value with a range from 'MinimumMatrixDetectionThresholdInGrayValues' to 'MaximumMatrixDetectionThresholdInGrayValues'.
        /// </summary>
        [Description("Determines the auto matrix detection threshold as gray value with a range from 'MinimumMatrixDetectionThresholdInGrayValues' to 'MaximumMatrixDetectionThresholdInGrayValues'.")]
        public byte ThresholdAsGrayValue
        {
            get
            {
                return thresholdAsGrayValue;
            }
            set
            {
                // Clamped against the current minimum and maximum; narrowing the range later does
                // not reclamp a value already stored, and if the minimum exceeds the maximum the
                // result depends on LimitValue.
                value = AuxMath.LimitValue(value, minimumMatrixDetectionThresholdInGrayValues, maximumMatrixDetectionThresholdInGrayValues);

                if (value != thresholdAsGrayValue)
                {
                    thresholdAsGrayValue = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Defines how many pixel the contours of the objects resulting from the flood fill operation will be extended to be evaluated whether they are also a part of the code matrix. Note that the contour will <b>not</b> be altered to contain the new regions.
        /// </summary>
        [Browsable(false)]
        public int ContourNeighbourhoodDetectionMaximumDistanceInPixel
        {
            get
            {
                return contourNeighbourhoodDetectionMaximumDistanceInPixel;
            }
        }

        /// <summary>
        /// Determines the minimum auto matrix detection threshold.
        /// </summary>
        [Description("Determines the minimum auto matrix detection threshold.")]
        public byte MinimumMatrixDetectionThresholdInGrayValues
        {
            get { return minimumMatrixDetectionThresholdInGrayValues; }
            set
            {
                if (minimumMatrixDetectionThresholdInGrayValues != value)
                {
                    minimumMatrixDetectionThresholdInGrayValues = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Determines the maximum auto matrix detection threshold.
        /// </summary>
        [Description("Determines the maximum auto matrix detection threshold.")]
        public byte MaximumMatrixDetectionThresholdInGrayValues
        {
            get { return maximumMatrixDetectionThresholdInGrayValues; }
            set
            {
                if (maximumMatrixDetectionThresholdInGrayValues != value)
                {
                    maximumMatrixDetectionThresholdInGrayValues = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Gets or sets the dilation size in pixel, that defines how many pixel the auto-matrix area will be extended after being detected. If an even number greater than 0 is assigned, 
        /// the value will be incremented to the next higher odd value. If a negative number is assigned, a shrink operation will be performed.
        /// </summary>
        [Description("Gets or sets the dilation size in pixel, that defines how many pixel the auto-matrix area will be extended after being detected. If an even number greater than 0 is assigned, the value will be incremented to the next higher odd value. If a negative number is assigned, a shrink operation will be performed. ")]
        public int ExpansionSizeInPixel
        {
            get { return expansionSizeInPixel; }
            set 
            {
                // Negative values are allowed because they shrink the area; the range is symmetric
                // around zero, so 120 becomes 99 and -150 becomes -99.
                value = AuxMath.LimitValue(value, -99, 99);

                if (value != expansionSizeInPixel)
                {
                    expansionSizeInPixel = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Gets or sets the size in pixel of the holes that will be closed in the auto-matrix area. If an even number greater than 0 is assigned, the value will be incremented to the next higher odd value.
        /// </summary>
        [Description("Gets or sets the size in pixel of the holes that will be closed in the auto-matrix area. If an even number greater than 0 is assigned, the value will be incremented to the next higher odd value.")]
        public int FillingHoleSizeInPixel
        {
            get { return fillingHoleSizeInPixel; }
            set 
            {
                // Hole filling cannot be negative, so negative input becomes 0 and values above 99
                // become 99.
                value = AuxMath.LimitValue(value, 0, 99);

                if (value != fillingHoleSizeInPixel)
                {
                    fillingHoleSizeInPixel = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Allows to choose between a contour based approach and a flood fill algorithm to determine the matrix area
        /// </summary>
        [Description("Allows to choose between a contour based approach and a flood fill algorithm to determine the matrix area")]
        public bool ContourProcessing
        {
            get
            {
                return contourProcessing;
            }
            set
            {
                if (contourProcessing != value)
                {
                    contourProcessing = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Determines the minimum size (width and/or height) of an extracted object to be considered as (part of) a label.
        /// </summary>
        [Description("The minimum size (width and/or height) of an extracted object to be considered as (part of) a label.")]
        public int LabelExtractionBlobMinimumSize
        {
            get { return labelExtractionBlobMinimumSize; }
            set 
            {
                if (labelExtractionBlobMinimumSize != value)
                {
                    labelExtractionBlobMinimumSize = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Indicates how the 'LabelExtractionBlobMinimumSize' will be evaluated. If 'true' is assigned, the width or the height need to fulfill the minimum size criterion, otherwise both width and height have to.
        /// </summary>
        [Description("Indicates how the 'LabelExtractionBlobMinimumSize' will be evaluated. If 'true' is assigned, the width or the height need to fulfill the minimum size criterion, otherwise both width and height have to.")]
        public bool LabelExtractionBlobExclusionCriterionWidthOrHeight
        {
            get { return labelExtractionBlobExclusionCriterionWidthOrHeight; }
            set 
            {
                if (labelExtractionBlobExclusionCriterionWidthOrHeight != value)
                {
                    labelExtractionBlobExclusionCriterionWidthOrHeight = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Determines whether boundary detection is enabled.
        /// </summary>
        [Description("Determines whether boundary detection is enabled.")]
        public bool BoundaryDetectionEnabled
        {
            get { return boundaryDetectionEnabled; }
            set 
            {
                if (boundaryDetectionEnabled != value)
                {
                    boundaryDetectionEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Web detection mode
        /// </summary>
        public bool WebDetectionEnabled
		{
			get { return webDetectionEnabled; }
			set
			{
				if (webDetectionEnabled != value)
				{
					webDetectionEnabled = value;
					NotifyPropertyChange();	
                }
			}
		}

        /// <summary>
        /// UI update delay
        /// </summary>
        public int UpdateDelay_ms
        {
            get { return updateDelay_ms; }
            set
            {
                if (updateDelay_ms != value)
                {
                    updateDelay_ms = value;
                    NotifyPropertyChange();
                }
            }
        }
        #endregion

        #region ISettings
        /// <summary>
        /// Accordingly to the settings type definition, these settings will be stored in 'Settings/System'.
        /// </summary>
        public IEnumerable<SettingsType> Types => new[] { SettingsType.CoreSystem };
        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// The event notifying about changed property values.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments; derived values pass their name explicitly.
        /// </summary>
        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            // The event is initialised with an empty handler, so invoking it needs no null check
            // even with no subscribers.
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region IInitializableSettings

        /// <summary>
        /// <inheritdoc cref="IInitializableSettings.Initialized"/>
        /// </summary>
        public bool Initialized => m_HardwareSettings != null;

        /// <summary>
        /// <inheritdoc cref="IInitializableSettings.Initialize"/>
        /// </summary>
        public void Initialize()
        {
            // Repeated calls return early, so the hardware change handler is subscribed at most
            // once.
            if (Initialized)
            {
                return;
            }

            // The as cast leaves the field null if the registry holds no matching hardware
            // settings; Initialized then stays false and a later call tries again.
            m_HardwareSettings = ServiceExtensions.Settings[SettingsType.CoreHardware] as IHardwareSettings;

            if (Initialized)
            {
                m_HardwareSettings.PropertyChanged += OnHardwareSettingsChanged;
            }
        }

        /// <summary>
        /// Only the camera resolution affects a derived value here, so only that change is
        /// forwarded, as a change of MinimumLabelWidthInPixel.
        /// </summary>
        private void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IHardwareSettings.StripeCameraResolutionMM))
            {
                NotifyPropertyChange(nameof(MinimumLabelWidthInPixel));
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// <inheritdoc cref="ICloneable.Clone"/>
        /// </summary>
        public object Clone()
        {
            // The clone is a plain property bag without change notification or clamping, so values
            // copied into it are not validated again.
            var clone = new AutoMatrixDetectionSettingsClone();
            Reflection.AssignFromOther(this, clone);
            return clone;
        }
        #endregion

        #region Private class AutoMatrixDetectionSettingsClone
        /// <summary>
        /// UpdateDelay_ms has no counterpart here, so clones do not carry it.
        /// </summary>
        private class AutoMatrixDetectionSettingsClone : BaseSettingsClone, IZoneProcessingAutoMatrixDetectionSystemSettings
        {
            public bool LabelExtractionBlobExclusionCriterionWidthOrHeight { get; set; }
            public int LabelExtractionBlobMinimumSize { get; set; }
            public bool Enabled { get; set; }
            public double ContinuousLineQualityPercentage { get; set; }
            public byte ThresholdAsGrayValue { get; set; }
            public int MinimumLabelWidthInPixel { get; set; }
            public int LabelTopShiftInPixel { get; set; }
            public int LabelTopCorrectionMinimumVerticalShiftInPixel { get; set; }
            public bool LabelTopCorrectionEnabled { get; set; }
            public bool LaneDetectionEnabled { get; set; }
            public int ExpansionSizeInPixel { get; set; }
            public int FillingHoleSizeInPixel { get; set; }
            public int ContourNeighbourhoodDetectionMaximumDistanceInPixel { get; set; }
            public byte MinimumMatrixDetectionThresholdInGrayValues { get; set; }
            public byte MaximumMatrixDetectionThresholdInGrayValues { get; set; }
            public double EquidistanceLaneTolerance { get; set; }
            public bool BoundaryDetectionEnabled { get; set; }
            public bool WebDetectionEnabled { get; set; }
            public ZoneType ZoneType { get; set; }
        }
        #endregion
    }
}

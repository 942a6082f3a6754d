using TubeContracts.Configuration;
using TubeContracts.Enums;
using Brilato.Core;
using AuxiliaryFunctions;
using System.Xml.Serialization;

namespace Brilato.Core
{
    /// <summary>
    /// nqSystemSettingZoneProcessingAutoMatrixDetection for the systemsetting of ZoneProcessingAutoMatrixDetection
    /// </summary>
    public class nqSystemSettingZoneProcessingAutoMatrixDetection : IZoneProcessingAutoMatrixDetectionSystemSettings
    {
        #region private variables

        int labelExtractionBlobMinimumSize = 50;
        bool labelExtractionBlobExclusionCriterionWidthOrHeight = false;
        bool enabled = true;
        double continuousLineQualityPercentage = 0.8;
        int minimumLabelWidthInMillimeter = 20;
        int labelTopShiftInPixel = 0;
        bool labelTopCorrectionEnabled = true;
        bool labelTopCorrectionOnEachUnchangedNewReferenceImage = false;
        bool disableLabelTopCorrectionAfterLaneBoundaryChanged = true;
        bool laneDetectionEnabled = true;

        /// <summary>
        /// Must stay within the minimum and maximum detection thresholds below, since the setter
        /// clamps to them.
        /// </summary>
        byte thresholdAsGrayValue = 20;
        int contourNeighbourhoodDetectionMaximumDistanceInPixel = 10; // former _width
        byte minimumMatrixDetectionThresholdInGrayValues = 10;
        byte maximumMatrixDetectionThresholdInGrayValues = 240;
        int expansionSizeInPixel = 3;
        int fillingHoleSizeInPixel = 3;

        #endregion

        #region private constants

        private bool contourProcessing = false;


        #endregion

        private ZoneType zoneType = ZoneType.TraditionalMatrixCodeZone;

        #region public properties

        /// <summary>
        /// this is the minimum blob extent of the extracted label blob in pixels
        /// </summary>
        public int LabelExtractionBlobMinimumSize
        {
            get { return labelExtractionBlobMinimumSize; }
            set { labelExtractionBlobMinimumSize = value; } 
        }
        public bool LabelExtractionBlobExclusionCriterionWidthOrHeight
        {
            get { return labelExtractionBlobExclusionCriterionWidthOrHeight; }
            set { labelExtractionBlobExclusionCriterionWidthOrHeight = value; }
        }
        public bool Enabled
        {
            get { return this.enabled; }
            set { this.enabled = value; }
        }
        public double ContinuousLineQualityPercentage
        {
            get { return continuousLineQualityPercentage; }
            set { this.continuousLineQualityPercentage = value; }
        }

        public int MinimumLabelWidthInMillimeter
        {
            get { return minimumLabelWidthInMillimeter; }
            set { this.minimumLabelWidthInMillimeter = value; }
        }
        /// <summary>
        /// this is the minimum width of the label in pixels..
        /// </summary>
        [XmlIgnore]
        public int MinimumLabelWidthInPixel
        {
            get
            {
                // Converts millimetres to pixels with integer division truncating; e.g. 20 mm at
                // 0.1 mm per pixel gives 200 pixels. A resolution of zero would divide by zero and
                // yield an undefined int.
                return (int)(this.minimumLabelWidthInMillimeter / GD.Settings.CameraResolution_mm);
            }
        }

        /// <summary>
        /// this is the y-shift of the top of the label (as the processing always starts at the bottom) of a matrix code mask.
        /// if last label boundaries were being used, this value is ignored - only top-)boundary-correction may change that top y-position.
        /// </summary>
        public int LabelTopShiftInPixel
        {
            get { return this.labelTopShiftInPixel; }
            set { this.labelTopShiftInPixel = value; }
        }

        /// <summary>
        /// this is the (vertical y-espacially!) distance in pixels the minimum distance ofy last Top of label to new top of label
        /// only if new toplabel is more distant than LabelTopShiftInPixel + LabelTopCorrectionMinimumVerticalShiftInPixel, the new top of label is set
        /// </summary>
        public int LabelTopCorrectionMinimumVerticalShiftInPixel
        {
            // Fixed at 0 with no setter, so only LabelTopShiftInPixel decides the correction
            // distance.
            get { return 0; }
        }
        /// <summary>
        /// if this is enabled, the top of label will always be corrected in case, a matching label will be found between near ROI (near zone)
        /// and far ROI (far zone)
        /// </summary>
        public bool LabelTopCorrectionEnabled
        {
            get { return this.labelTopCorrectionEnabled; }
            set { this.labelTopCorrectionEnabled = value; }
        }
        /// <summary>
        /// this is to solve the problem that, top correction might not solve the problem of major wrong top-fail-registered-matrixcodes as the unchanged reference image is still the same and 
        /// the new segmented image is corrected but does not generate an really new reference image
        /// thus, when this variable ist set to "true" at each Segmentation (First Layer of registration) the LabelTopShift (YPosition) is tested. 
        /// thus, having a shift that top y position backwards by e.g. about 100-300 pixels,
        /// another match is produced between near ROI (near zone )and far ROI (far zone)
        /// </summary>
        public bool LabelTopCorrectionOnEachUnchangedNewReferenceImage
        {
            get { return this.labelTopCorrectionOnEachUnchangedNewReferenceImage; }
            set { this.labelTopCorrectionOnEachUnchangedNewReferenceImage = value; }
        }
        /// <summary>
        /// this variable solves the problem that the registration process gets stuck if there are some tube defects left outside the matrixcode - label boundaries 
        /// </summary>
        public bool DisableLabelTopCorrectionAfterLaneBoundaryChanged
        {
            get { return this.disableLabelTopCorrectionAfterLaneBoundaryChanged; }
            set { this.disableLabelTopCorrectionAfterLaneBoundaryChanged = value; }
        }

        public bool LaneDetectionEnabled
        {
            get { return this.laneDetectionEnabled; }
            set { this.laneDetectionEnabled = value; }
        }



        public byte ThresholdAsGrayValue
        {
            get { return thresholdAsGrayValue; }
            // Clamped to the current minimum and maximum thresholds, so it depends on the order of
            // deserialisation: if the limits are set after this value, it was clamped against the
            // defaults 10..240.
            set { this.thresholdAsGrayValue = AuxMath.LimitValue(value, this.minimumMatrixDetectionThresholdInGrayValues, this.maximumMatrixDetectionThresholdInGrayValues); }
        }

        /// <summary>
        /// this value should not be confused with <see cref="lineNeighbourhoodDetectionMaximumDistanceInPixel"/> ..
        /// in this case lines refer to contour lines whereas this context refer to pixels
        /// </summary>
        public int ContourNeighbourhoodDetectionMaximumDistanceInPixel
        {
            get { return this.contourNeighbourhoodDetectionMaximumDistanceInPixel; }
            set { this.contourNeighbourhoodDetectionMaximumDistanceInPixel = value; }
        }

        /// <summary>
        /// No check against the maximum threshold; a minimum above the maximum is accepted.
        /// </summary>
        public byte MinimumMatrixDetectionThresholdInGrayValues
        { 
            get { return this.minimumMatrixDetectionThresholdInGrayValues; } 
            set { this.minimumMatrixDetectionThresholdInGrayValues = value; } 
        }


        public byte MaximumMatrixDetectionThresholdInGrayValues
        {
            get { return this.maximumMatrixDetectionThresholdInGrayValues; } 
            set { this.maximumMatrixDetectionThresholdInGrayValues = value; }
        }
        
        public int ExpansionSizeInPixel
        {
            get { return this.expansionSizeInPixel; }
            // Negative values are allowed; the range is -99..99.
            set { this.expansionSizeInPixel = AuxMath.LimitValue(value, -99, 99); } 
        }

        public int FillingHoleSizeInPixel
        {
            get { return this.fillingHoleSizeInPixel; }
            // Clamped to 0..99, negative hole sizes are not allowed.
            set { this.fillingHoleSizeInPixel = AuxMath.LimitValue(value, 0, 99); }
        }


        public bool ContourProcessing { get => this.contourProcessing; set => this.contourProcessing = value; }

        public ZoneType ZoneType
        {
            get { return this.zoneType; }
            set { this.zoneType = value; }
        }

        public bool BoundaryDetectionEnabled { get; set; }

        double _equidistanceLaneTolerance = 0.1;
        /// <summary>
        /// Default 0.1; no range is enforced.
        /// </summary>
        public double EquidistanceLaneTolerance { get => _equidistanceLaneTolerance; set => _equidistanceLaneTolerance = value; }
        #endregion
    }
}

/*
 * Holds the display and behavior settings for the defect queue view: colors as strings, visible
 * web range, control sizes, timer interval, window position and repeat limit. Most setters ignore
 * null colors and non-positive sizes, keeping the previous value, while some values are bounded
 * through AuxMath.LimitValue. Repeat length and camera-to-target distance are read live from
 * GD.Settings and are not written to XML.
 */
using AuxiliaryFunctions;
using System.Xml.Serialization;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeContracts.Configuration;

namespace Brilato.Core
{
	public class nqSystemSettingsDefectQueue: IDefectQueueSystemSettings
	{
        #region private constants

        /// <summary>
        /// Colors come in two forms: comma-separated R,G,B text, or a System.Drawing.Color name
        /// such as "Red". Code that reads these strings has to accept both forms.
        /// </summary>
        private string repeatColor = "181,230,255";
        private string signalColor = System.Drawing.Color.Red.Name;
        private string defectColor = System.Drawing.Color.Orange.Name;
        private string targetPositionColor = "36,130,219";
        private string backgroundColor = System.Drawing.Color.White.Name;
        private string selectedColor = System.Drawing.Color.Green.Name;
        private string directionArrowColor = "36,130,219";

        private double visibleWebLength = 8000.0;

        private int orientationIndex = 2;
        private int controlLengthInWebDirection = 1000;
        private int controlLengthInLateralDirection = 30;
        private int intervalInMs = 200;
        private int fineMovementThreshold = 3;
        private int maxRepeats = 2500;

        #endregion

        #region private variables

        private int lastWindowPosLeft = 0;
        private int lastWindowPosTop = 0;

        private bool usePlacementQueue = false;

        #endregion

        #region public properties

        public string RepeatColor
        {
            get { return this.repeatColor; }
            set
            {
                // A null assignment is ignored, so a color never becomes null. An empty string is
                // still accepted.
                if (value != null)
                    this.repeatColor = value;
            }
        }
        /// <summary>
        /// This property is backed by defectColor, orange by default.
        /// </summary>
        public string DefectColorOutsideTargetDistance
        {
            get { return this.defectColor; }
            set
            {
                if (value != null)
                    this.defectColor = value;
            }
        }
        /// <summary>
        /// Defects within the target distance use signalColor, red by default.
        /// </summary>
        public string DefectColorWithinTargetDistance
        {
            get { return this.signalColor; }
            set
            {
                if (value != null)
                    this.signalColor = value;
            }
        }
        public string TargetPositionColor
        {
            get { return this.targetPositionColor; }
            set
            {
                if (value != null)
                    this.targetPositionColor = value;
            }
        }
        public string BackgroundColor
        {
            get { return this.backgroundColor; }
            set
            {
                if (value != null)
                    this.backgroundColor = value;
            }
        }
        public string SelectedColor
        {
            get { return this.selectedColor; }
            set
            {
                if (value != null)
                    this.selectedColor = value;
            }
        }
        public string DirectionArrowColor
        {
            get { return this.directionArrowColor; }
            set
            {
                if (value != null)
                    this.directionArrowColor = value;
            }
        }

        /// <summary>
        /// Zero or negative ranges are ignored, keeping the previous value (default 8000.0).
        /// </summary>
        public double VisibleWebRange
        {
            get { return this.visibleWebLength; }
            set
            {
                if (value > 0.0)
                    this.visibleWebLength = value;
            }
        }

        /// <summary>
        /// Read from GD.Settings on every access and not serialized, so it follows the current
        /// global settings.
        /// </summary>
        [XmlIgnore]
        public double RepeatLength { get { return GD.Settings.PhysicalRepeatHeight_mm; } }

        [XmlIgnore]
        public double CurrentCameraToTarget { get { return GD.Settings.CurrentCameraToTarget_mm; } }

        /// <summary>
        /// Bounded to 0..3 through AuxMath.LimitValue.
        /// </summary>
        public int OrientationIndex
        {
            get { return this.orientationIndex; }
            set
            {
                this.orientationIndex = AuxMath.LimitValue(value, 0, 3);
            }
        }

        /// <summary>
        /// A value of zero or less is dropped, keeping the previous value instead of being bounded.
        /// The same rule applies to the lateral length and the interval.
        /// </summary>
        public int ControlLengthInWebDirection
        {
            get { return this.controlLengthInWebDirection; }
            set
            {
                if (value > 0)
                    this.controlLengthInWebDirection = value;
            }
        }

        public int ControlLengthInLateralDirection
        {
            get { return this.controlLengthInLateralDirection; }
            set
            {
                if (value > 0)
                    this.controlLengthInLateralDirection = value;
            }
        }

        public int IntervalInMs
        {
            get { return this.intervalInMs; }
            set
            {
                if (value > 0)
                    this.intervalInMs = value;
            }
        }

        /// <summary>
        /// The remembered window position is stored unchecked, so negative values are kept.
        /// </summary>
        public int LastWindowPosLeft
        {
            get { return this.lastWindowPosLeft; }
            set { this.lastWindowPosLeft = value; }
        }
        public int LastWindowPosTop
        {
            get { return this.lastWindowPosTop; }
            set { this.lastWindowPosTop = value; }
        }

        /// <summary>
        /// Values of 0 or less are ignored. Positive values are then bounded to 1..25 through
        /// AuxMath.LimitValue.
        /// </summary>
        public int FineMovementThreshold
        {
            get { return this.fineMovementThreshold; }
            set
            {
                if (value > 0)
                    this.fineMovementThreshold = AuxMath.LimitValue(value, 1, 25);
            }
        }

        /// <summary>
        /// Every value here is passed through AuxMath.LimitValue with bounds 2500 and 4000. The
        /// default of 2500 sits at the lower bound.
        /// </summary>
        public int MaxRepeats
        {
            get { return this.maxRepeats; }
            set
            {
                maxRepeats = AuxMath.LimitValue(value, 2500, 4000);
            }
        }

        public bool UsePlacementQueue
        {
            get { return usePlacementQueue; }
            set { usePlacementQueue = value; }
        }

        public bool ShowDefectOnTarget { get; set; }
        
        #endregion
    }
}

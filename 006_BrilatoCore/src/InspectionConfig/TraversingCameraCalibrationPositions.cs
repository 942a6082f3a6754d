/*
 * Converts between traversing-camera stepper positions and image x coordinates using calibration
 * supporting points, and keeps Y offsets per viewing mode and scan mode. Points are held in two
 * lists keyed "NORMAL" and "ALT1", and the web-viewing settings' SelectedSettingsKey picks which
 * one every property and conversion reads. Initialize must run first: it fetches the web-viewing
 * and hardware settings from the registry, and most members dereference them. Each conversion uses
 * a linear default when no points exist, offsets from the single point when there is one, and
 * otherwise returns an exact match, interpolates between neighbours or extrapolates from the
 * nearest end point.
 */
using Brilato.Core.InspectionConfig;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.Linq;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core.InspectionConfig
{
    /// <summary>
    /// Allows reading and writing of traversing camera calibration positions from/to a processing description XM file.
    /// </summary>
    [StoreIn(StoreIn.Education)]
    public class TraversingCameraCalibrationPositions : NotifyPropertyChanged, IInitializableSettings, ISettings
    {
        /// <summary>
        /// Supplies SelectedSettingsKey, which selects the supporting-point list and the Y offset
        /// family; null until Initialize runs.
        /// </summary>
        private IWebViewingSettings m_WebViewingSetting;

        /// <summary>
        /// Supplies StripeCameraResolutionMM, the camera's mm-per-pixel factor used by every
        /// stepper/image conversion; null until Initialize runs.
        /// </summary>
        private IHardwareSettings m_HardwareSettings;

        /// <summary>
        /// Both keys are pre-created so the NORMAL and ALT1 accessors never miss; reading with any
        /// other SelectedSettingsKey throws KeyNotFoundException, while the SupportingPoints setter
        /// would add a new entry for it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        private Dictionary<string, List<nqTraversingCameraCalibrationPosition>> supportingPoints = new Dictionary<string, List<nqTraversingCameraCalibrationPosition>>()
        {
            { "NORMAL", new List<nqTraversingCameraCalibrationPosition>() },
            { "ALT1", new List<nqTraversingCameraCalibrationPosition>() }
        };

        /// <summary>
        /// Tolernance between wanted endpoint and actual endpoint in the stepper direction. Needed to adapt the actual endpoint to a nice x-coordinate in the image
        /// </summary>
        public double StepperMotorEndPointToleranceInMillimeter { get; set; } = 5;

        /// <summary>
        /// int.MaxValue marks a mode-specific offset as unset, so GetYOffsetNormal/GetYOffsetAlt1
        /// fall back to YOffsetNormal or YOffsetAlt1 until the matching setter stores a real value.
        /// </summary>
        public int YOffsetNormalReflective { get; set; } = int.MaxValue;
        public int YOffsetAlt1Reflective { get; set; } = int.MaxValue;
        public int YOffsetNormalReflectiveBright { get; set; } = int.MaxValue;
        public int YOffsetAlt1ReflectiveBright { get; set; } = int.MaxValue;

        #region public properties

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; all dependencies stay null here
        /// and are resolved later by Initialize.
        /// </summary>
        public TraversingCameraCalibrationPositions()
        {

        }


        /// <summary>
        /// only used for initialization, is not part of the xml document
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<nqTraversingCameraCalibrationPosition> SupportingPoints
        {
            get
            {
                // Returns the live list object for the current key, so callers that add to it
                // change the stored calibration directly.
                return supportingPoints[m_WebViewingSetting.SelectedSettingsKey];
            }
            set
            {
                // Unlike the NORMAL and ALT1 setters, a null value is stored as is, and later
                // Count checks on this key would then throw.
                supportingPoints[m_WebViewingSetting.SelectedSettingsKey] = value;

            }
        }

        public List<nqTraversingCameraCalibrationPosition> SupportingPointsNormal
        {
            get
            {
                return supportingPoints["NORMAL"];
            } set
            {
                // A null value, as a deserializer may assign, clears the existing list instead of
                // storing null, keeping the entry usable for Count and OrderBy.
                if (value == null)
                {
                    supportingPoints["NORMAL"].Clear();
                }
                else
                {
                    // Stores the caller's list reference, so later changes the caller makes to
                    // that list appear here.
                    supportingPoints["NORMAL"] = value;
                }
            }
        }

        public List<nqTraversingCameraCalibrationPosition> SupportingPointsAlt1
        {
            get
            {
                return supportingPoints["ALT1"];
            } set
            {
                // Same null handling as SupportingPointsNormal, applied to the ALT1 entry.
                if (value == null)
                {
                    supportingPoints["ALT1"].Clear();
                }
                else
                {
                    supportingPoints["ALT1"] = value;
                }
            }
        }

        /// <summary>
        /// Base offsets, used for non-reflective scan modes and as the fallback when a reflective
        /// offset is still int.MaxValue.
        /// </summary>
        public int YOffsetNormal { get; set; }

        public int YOffsetAlt1 { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public int YOffset
        {
            get
            {
                // Any key other than "NORMAL" is routed to the ALT1 offsets, including keys that
                // have no supporting-point list.
                if(m_WebViewingSetting.SelectedSettingsKey == "NORMAL")
                {
                    return GetYOffsetNormal();
                } else
                {
                    return GetYOffsetAlt1();
                }
            }
            set
            {
                if (m_WebViewingSetting.SelectedSettingsKey == "NORMAL")
                {
                    SetYOffsetNormal(value);
                } else
                {
                    SetYOffsetAlt1(value);
                }
            }
        }

        /// <summary>
        /// Returns true if supporting points are defined, otherwise false.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool HasSupportingPoints
        {
            get
            {
                // Counts only the list of the current key; the other key's points are ignored.
                return this.SupportingPoints.Count > 0;
            }
        }

        /// <summary>
        /// Y position will be changed bevore adding entry
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool ConsiderYPositionEntriesForPositioning { get; set; }

        #endregion

        /// <summary>
        /// Resolved on each access; the as-cast gives null if the registered object is not an
        /// IDistortionService, and StepperPositionFromImagePosition then throws when it reads
        /// Calibrated.
        /// </summary>
        private JalbeNix.ServiceRegistry.IDistortionService DistortionService
        {
            get
            {
                var svc = JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.Distortion];
                return svc as JalbeNix.ServiceRegistry.IDistortionService;
            }
        }

        private int GetYOffsetNormal()
        {
            // The cast to the concrete class yields null when the registered object is of another
            // type, and reading SelectedSettingsKey then throws.
            switch ((ScanModeInspectionSettings as ScanModeInspectionSettings).SelectedSettingsKey)
            {
                case "REFLECTIVE":
                    // Example: while YOffsetNormalReflective is int.MaxValue the base
                    // YOffsetNormal is returned; once SetYOffsetNormal stores 12 in REFLECTIVE
                    // mode, 12 is returned.
                    if (YOffsetNormalReflective == Int32.MaxValue)
                    {
                        return YOffsetNormal;
                    }
                    else
                    {
                        return YOffsetNormalReflective;
                    }
                case "REFLECTIVE_BRIGHTFIELD":
                    if (YOffsetNormalReflectiveBright == Int32.MaxValue)
                    {
                        return YOffsetNormal;
                    }
                    else
                    {
                        return YOffsetNormalReflectiveBright;
                    }
                default:
                    return YOffsetNormal;
            }
        }
        private int GetYOffsetAlt1()
        {
            // Mirrors GetYOffsetNormal for the ALT1 viewing key, with the same int.MaxValue
            // fallback rule.
            switch ((ScanModeInspectionSettings as ScanModeInspectionSettings).SelectedSettingsKey)
            {
                case "REFLECTIVE":
                    if (YOffsetAlt1Reflective == Int32.MaxValue)
                    {
                        return YOffsetAlt1;
                    }
                    else
                    {
                        return YOffsetAlt1Reflective;
                    }
                case "REFLECTIVE_BRIGHTFIELD":
                    if (YOffsetAlt1ReflectiveBright == Int32.MaxValue)
                    {
                        return YOffsetAlt1;
                    }
                    else
                    {
                        return YOffsetAlt1ReflectiveBright;
                    }
                default:
                    return YOffsetAlt1;
            }
        }

        private void SetYOffsetNormal(int yOffset)
        {
            // Writing in a reflective mode replaces the int.MaxValue marker, so from then on the
            // getter returns the mode-specific value instead of the base one.
            switch ((ScanModeInspectionSettings as ScanModeInspectionSettings).SelectedSettingsKey)
            {
                case "REFLECTIVE":
                    YOffsetNormalReflective = yOffset;
                    break;
                case "REFLECTIVE_BRIGHTFIELD":
                    YOffsetNormalReflectiveBright = yOffset;
                    break;
                case "NORMAL":
                // The "NORMAL" label and any unknown scan-mode key both write the base offset.
                default:
                    YOffsetNormal = yOffset;
                    break;
            }
        }

        private void SetYOffsetAlt1(int yOffset)
        {
            // Same routing as SetYOffsetNormal, applied to the ALT1 offsets.
            switch ((ScanModeInspectionSettings as ScanModeInspectionSettings).SelectedSettingsKey)
            {
                case "REFLECTIVE":
                    YOffsetAlt1Reflective = yOffset;
                    break;
                case "REFLECTIVE_BRIGHTFIELD":
                    YOffsetAlt1ReflectiveBright = yOffset;
                    break;
                case "NORMAL":
                default:
                    YOffsetAlt1 = yOffset;
                    break;
            }
        }

        /// <summary>
        /// Reports the single settings type this object is registered and looked up under.
        /// </summary>
        public IEnumerable<SettingsType> Types
        {
            get
            {
                return new[] { SettingsType.TraversingCameraCalibration };
            }
        }

        #region Conversion from/to image position

        #region Live calibration

        /// <summary>
        /// Creates the (in-memory) live reference positions by calculating positional offsets between the actual positions and the positions currently defined in settings.
        /// </summary>
        /// <returns>Returns live positions.</returns>
        private List<SupportingPoint> CreateLivePositions()
        {
            // Builds one Position/Offset pair per point with the offset negated; returns null, not
            // an empty list, when the current key has no points.
            var result = new List<SupportingPoint>();

            var indexedPositions = supportingPoints[m_WebViewingSetting.SelectedSettingsKey];

            if (indexedPositions.Count < 1)
                return null;
            
            // Sorts by XPosition, but the zero-offset check compares with the first entry in
            // stored order, which need not be the lowest XPosition.
            foreach (var stepPosition in indexedPositions.OrderBy(x => x.XPosition).ToList())
            {
                var livePosition = new SupportingPoint
                {
                    Position = stepPosition.XPosition,
                    Offset = -stepPosition.XOffset
                };
                if (indexedPositions[0] == stepPosition)
                {
                    livePosition.Offset = 0;
                }
                result.Add(livePosition);
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Calculates the image position (x coordinate) based on a given stepper position using the current calibration positions in the stepper range.
        /// </summary>
        /// <param name="stepperPosition">The current stepper position to map.</param>
        /// <param name="settings">Provides traversing camera configuration.</param>
        /// <returns>Returns the position in the image.</returns>
        public int ImagePositionFromStepperPosition(double stepperPosition, ITraversingCameraConfiguration settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Sorting by stepper steps makes the lower and higher lists below ordered, so their
            // last and first entries are the bracketing neighbours.
            var indexedPositions = supportingPoints[m_WebViewingSetting.SelectedSettingsKey].OrderBy(x => x.XTraverse_steps).ToList();

            if (indexedPositions.Count < 1)
            {
                // If there are no calibration positions configured, use default configuration.
                double result = settings.StepperMotorResolution * stepperPosition / m_HardwareSettings.StripeCameraResolutionMM;
                if (settings.SwapXPosition)
                {
                    // Example: resolution 0.05, stepper 2000, camera resolution 0.1 gives x 1000;
                    // with swapping and width 4096 it becomes 4096 - 1 - 1000 = 3095.
                    result = settings.ReferenceImageWidth - 1 - result;
                }

                // The cast truncates toward zero, so fractional pixels are dropped rather than
                // rounded.
                return (int)result;
            }
            else if (indexedPositions.Count == 1)
            {
                // With one point, only its offset is known, so the default scale is applied
                // relative to it.
                return CalculateImagePositionFromSingleSupportingPoint(indexedPositions[0], stepperPosition, settings);

            }

            // Check wether the stepper position equals any of the defined supporting points.
            var equalToPosition = indexedPositions.Where(x => x.XTraverse_steps == stepperPosition).FirstOrDefault();
            // Exact double equality; a stepper position that differs by rounding falls through to
            // interpolation.
            if (equalToPosition != null)
            {
                return equalToPosition.CorrectedXPosition;
            }

            // Calculate nearest bounding positions and interpolate in between.
            var lowerPositions = indexedPositions.Where(x => x.XTraverse_steps < stepperPosition).ToList();
            // Below the lowest point there is nothing to interpolate with, so the lowest point is
            // extrapolated from.
            if (lowerPositions.Count() == 0)
            {
                return CalculateImagePositionFromSingleSupportingPoint(indexedPositions[0], stepperPosition, settings);
            }

            var higherPositions = indexedPositions.Where(x => x.XTraverse_steps > stepperPosition).ToList();
            // Above the highest point the highest point is used for extrapolation.
            if (higherPositions.Count() == 0)
            {
                return CalculateImagePositionFromSingleSupportingPoint(indexedPositions[indexedPositions.Count - 1], stepperPosition, settings);
            }

            var lowerPosition = lowerPositions[lowerPositions.Count - 1];
            var higherPosition = higherPositions[0];
            int relativeHigherPosition = higherPosition.CorrectedXPosition - lowerPosition.CorrectedXPosition;
            // Example: neighbours at 1000 steps / x 200 and 3000 steps / x 600, stepper 1500 gives
            // ratio 0.25 and x = 200 + 400 * 0.25 = 300.
            double relativeStepperPosition = (stepperPosition - lowerPosition.XTraverse_steps) / (higherPosition.XTraverse_steps - lowerPosition.XTraverse_steps);
            return (int)((lowerPosition.CorrectedXPosition) + relativeHigherPosition * relativeStepperPosition);
        }

        protected int CalculateImagePositionFromSingleSupportingPoint(nqTraversingCameraCalibrationPosition position, double stepperPosition, ITraversingCameraConfiguration settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
            if (position == null)
            {
                throw new ArgumentNullException(nameof(position));
            }

            // Example: point at 1000 steps / x 200, resolution 0.05, camera 0.1, stepper 1400
            // gives 400 * 0.05 / 0.1 = 200 and x 400, or x 0 when SwapXPosition is set.
            double relativeStepperPosition = (stepperPosition - position.XTraverse_steps) * settings.StepperMotorResolution / m_HardwareSettings.StripeCameraResolutionMM;
            return (int)(position.CorrectedXPosition + (settings.SwapXPosition ? -relativeStepperPosition : relativeStepperPosition));
        }

        /// <summary>
        /// Calculates the stepper position based on a given image position using the current calibration positions in the image range.
        /// </summary>
        /// <param name="imageXPosition">The current image position to map.</param>
        /// <param name="settings">Provides traversing camera configuration.</param>
        /// <returns>Returns the position in the stepper.</returns>
        public double StepperPositionFromImagePosition(int imageXPosition, ITraversingCameraConfiguration settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Sorting by corrected image x makes the bracketing neighbours the last lower and
            // first higher entry, as in the forward conversion.
            var indexedPositions = supportingPoints[m_WebViewingSetting.SelectedSettingsKey].OrderBy(x => x.CorrectedXPosition).ToList();

            // The mirrored value is read only by the empty-list branch; the other branches take
            // imageXPosition unchanged and apply SwapXPosition through the sign of the offset.
            int calculatedPosition = settings.SwapXPosition
                ? settings.ReferenceImageWidth - 1 - imageXPosition
                : imageXPosition;

            // Inverse of the forward default: steps = camera resolution * x / stepper resolution,
            // e.g. 0.1 * 1000 / 0.05 = 2000.
            if (indexedPositions.Count < 1)
            {
                // If there are no calibration positions configured, use default configuration.
                return m_HardwareSettings.StripeCameraResolutionMM * calculatedPosition / settings.StepperMotorResolution;
            }
            else if (indexedPositions.Count == 1)
            {
                // With a single point, a calibrated distortion model is preferred over the plain
                // linear scale.
                if (DistortionService.Calibrated)
                {
                    return CalculateCalibratedStepperPosition(indexedPositions[0], imageXPosition, settings);
                }
                else
                {
                    return CalculateStepperPositionFromSingleSupportingPoint(indexedPositions[0], imageXPosition, settings);
                }

            }

            // Check wether the stepper position equals any of the defined supporting points.
            var equalToPosition = indexedPositions.Where(x => x.CorrectedXPosition == imageXPosition).FirstOrDefault();
            // Exact pixel match returns that point's stored steps without any scaling.
            if (equalToPosition != null)
            {
                return equalToPosition.XTraverse_steps;
            }
           
            // Calculate nearest bounding positions and interpolate in between.
            var lowerPositions = indexedPositions.Where(x => x.CorrectedXPosition < imageXPosition).OrderBy(x => x.CorrectedXPosition).ToList();
            // Left of every point, the leftmost point is extrapolated from.
            if (lowerPositions.Count == 0)
            {
                return CalculateStepperPositionFromSingleSupportingPoint(indexedPositions[0], imageXPosition, settings);
            }

            var higherPositions = indexedPositions.Where(x => x.CorrectedXPosition > imageXPosition).OrderBy(x => x.CorrectedXPosition).ToList();
            if (higherPositions.Count == 0)
            {
                // Right of every point, the rightmost point is extrapolated from.
                return CalculateStepperPositionFromSingleSupportingPoint(indexedPositions[indexedPositions.Count - 1], imageXPosition, settings);
            }

            var lowerPosition = lowerPositions[lowerPositions.Count - 1];
            var higherPosition = higherPositions[0];
            double relativeHigherPosition = higherPosition.XTraverse_steps - lowerPosition.XTraverse_steps;
            // Example: neighbours at x 200 / 1000 steps and x 600 / 3000 steps, image x 300 gives
            // ratio 0.25 and 1000 + 2000 * 0.25 = 1500 steps.
            double relativeImagePosition = (double)(imageXPosition - lowerPosition.CorrectedXPosition) / (double)(higherPosition.CorrectedXPosition - lowerPosition.CorrectedXPosition);
            return ((lowerPosition.XTraverse_steps) + relativeHigherPosition * relativeImagePosition);
        }

        protected double CalculateCalibratedStepperPosition(nqTraversingCameraCalibrationPosition position, int imageXPosition, ITraversingCameraConfiguration settings)
        {
            var distortionService = this.DistortionService;
            // Both pixels are undistorted first, so the difference is measured in corrected pixel
            // units before being scaled to steps.
            double xUndistort = distortionService.Undistort(imageXPosition);
            double relativeXUndistort = distortionService.Undistort(position.CorrectedXPosition);
            // The difference is scaled by camera resolution and StepperMotorCorrectionFactor, then
            // divided by stepper resolution and the scan mode's HeightCompensationFactor.
            double relativePosition = (xUndistort - relativeXUndistort) * m_HardwareSettings.StripeCameraResolutionMM * settings.StepperMotorCorrectionFactor / settings.StepperMotorResolution / ScanModeInspectionSettings.HeightCompensationFactor;
            return position.XTraverse_steps + (settings.SwapXPosition ? -relativePosition : relativePosition);
        }

        protected double CalculateStepperPositionFromSingleSupportingPoint(nqTraversingCameraCalibrationPosition position, int imageXPosition, ITraversingCameraConfiguration settings)
        {
            if (position == null)
            {
                throw new ArgumentNullException(nameof(position));
            }
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Inverse of CalculateImagePositionFromSingleSupportingPoint: x 400 against a point at
            // x 200 / 1000 steps with 0.1 and 0.05 gives 400 steps, so 1400.
            double relativePosition = (imageXPosition - position.CorrectedXPosition) * m_HardwareSettings.StripeCameraResolutionMM / settings.StepperMotorResolution;
            return position.XTraverse_steps + (settings.SwapXPosition ? -relativePosition : relativePosition);
        }

        /// <summary>
        /// Returns an XOffset for a given x position using the nearest supporting point with a lower or equal x position.
        /// If suppressFirst is true then the first entry is always suppressed, because offset is somehow mixed up.
        /// </summary>
        public int GetXOffsetFromEntryBefore(int x, bool suppressFirst)
        {
            // Walks the XPosition-sorted points and remembers the last one whose XPosition is not
            // above x; the sort makes the first larger one a safe stopping point.
            var indexedPositions = supportingPoints[m_WebViewingSetting.SelectedSettingsKey].OrderBy(e => e.XPosition).ToList();
            int entryBefore = -1;
            int index = 0;
            int length = indexedPositions.Count;
            while (index < length)
            {
                if (indexedPositions[index].XPosition > x)
                {
                    break;
                }

                entryBefore = index;
                index++;
            }

            // Example: XPositions 100, 300, 500 with x 350 pick 300's offset; x 50 finds none and
            // returns 0, and x 150 returns 0 only when suppressFirst is set.
            if (entryBefore == -1 || ((entryBefore == 0) && suppressFirst))
            {
                return 0;
            }
            
            return indexedPositions[entryBefore].XOffset;         
        }

        public int CalculateYPosition(int yInput)
        {
            var livePositions = CreateLivePositions();

            // The Y offset always comes from the first stored point of the current key, whatever
            // yInput is; with no points the input is returned unchanged.
            var indexedPositions = supportingPoints[m_WebViewingSetting.SelectedSettingsKey];
            if (indexedPositions.Count < 1)
                return yInput;
            else
            {
                var nearestPosition = indexedPositions[0];
                return yInput + nearestPosition.YOffset;
            } 
        }

        /// <summary>
        /// Position/offset pair produced by CreateLivePositions, private to this class.
        /// </summary>
        private class SupportingPoint
        {
            public int Position { get; set; }
            public int Offset { get; set; }
        }

        #endregion

        public bool Initialized
        {
            get
            {
                // True only when both dependencies resolved to the expected interface types.
                return m_HardwareSettings != null && m_WebViewingSetting != null;
            }
        }

        /// <summary>
        /// Called by the settings manager after the initial loading, so initializing the object is prepared here.
        /// </summary>
        public void Initialize()
        {
            // The early return makes repeated calls cheap; if a lookup left a field null, the next
            // call retries both lookups.
            if (Initialized)
            {
                return; 
            }
            // The as-casts yield null for a missing or mistyped registration, which keeps
            // Initialized false.
            m_WebViewingSetting = ServiceExtensions.Settings[SettingsType.WebViewing] as IWebViewingSettings;
            m_HardwareSettings = ServiceExtensions.Settings[SettingsType.HardwareConfig] as IHardwareSettings;
        }

        private IScanModeInspectionSetting ScanModeInspectionSettings
        {
            get
            {
                // Fetched fresh on each access, so the Y offset getters and setters follow the
                // currently selected scan mode.
                return ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;
            }
        }
    }
}

/*
 * Keeps traversing-camera calibration entries in two lists, "NORMAL" and "ALT1", and converts
 * between stepper positions and image x positions. The list used is picked on every call from the
 * web viewing settings' CurrentSettingsSet, so results follow whichever set is current at call
 * time. With no entries, a conversion scales by StepperMotorResolution (mm per step) and
 * StripeCameraResolutionMM (mm per pixel). With one entry, it offsets linearly from that entry.
 * With more, it interpolates between neighbours and extrapolates from the nearest end. Y offsets
 * are kept per set and per scan mode key, and Int32.MaxValue marks a reflective slot as unset.
 */
namespace Brilato.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;
    using JalbeNix.ServiceRegistry;
    using TubeContracts.Configuration;
    using TubeContracts.Hardware;

    public class nqTraversingCameraCalibrationPositions
    {
        /// <summary>
        /// Both keyed lists exist from construction, so lookups with "NORMAL" or "ALT1" always find
        /// an entry; XML serialization reaches these lists through SupportingPointsNormal and
        /// SupportingPointsAlt1 instead.
        /// </summary>
        [XmlIgnore]
        private Dictionary<string, List<nqTraversingCameraCalibrationPosition>> supportingPoints = new Dictionary<string, List<nqTraversingCameraCalibrationPosition>>()
        {
            {"NORMAL", new List<nqTraversingCameraCalibrationPosition>()},
            {"ALT1", new List<nqTraversingCameraCalibrationPosition>()}
        };
        /// <summary>
        /// Int32.MaxValue means "not set"; GetYOffsetNormal and GetYOffsetAlt1 then fall back to
        /// YOffsetNormal or YOffsetAlt1.
        /// </summary>
        public int YOffsetNormalReflective
        {
            get;
            set;
        } = Int32.MaxValue;

        public int YOffsetAlt1Reflective
        {
            get;
            set;
        } = Int32.MaxValue;

        public int YOffsetNormalReflectiveBright
        {
            get;
            set;
        } = Int32.MaxValue;

        public int YOffsetAlt1ReflectiveBright
        {
            get;
            set;
        } = Int32.MaxValue;

        /// <summary>
        /// Looked up once per instance with an as cast, so a stored setting of another type leaves
        /// the field null; CurrentSettingsSet on this object selects the list in every member
        /// below.
        /// </summary>
        private ISelectedWebViewingSettings m_WebViewingSetting = ServiceExtensions.Settings[SettingsType.SelectedWebViewingSettings] as ISelectedWebViewingSettings;
        private IHardwareSettings m_HardwareSettings = ServiceExtensions.Settings[SettingsType.Hardware] as IHardwareSettings;
        private nqScanModeInspectionSetting m_ScanModeInspectionSettings = ServiceExtensions.Settings[SettingsType.ScanModeInspectionSettings] as nqScanModeInspectionSetting; 

        /// <summary>
        /// The constructor sets 5.0; XmlSerializer runs the constructor before assigning
        /// properties, so a deserialized value replaces that default.
        /// </summary>
        public double StepperMotorEndPointToleranceInMillimeter { get; set; }
        /// <summary>
        /// A set name other than "NORMAL" or "ALT1" makes the dictionary indexer throw
        /// KeyNotFoundException; unlike the two named properties, assigning null here stores null.
        /// </summary>
        [XmlIgnore]
        public List<nqTraversingCameraCalibrationPosition> SupportingPoints
        {
            get
            {
                return supportingPoints[m_WebViewingSetting.CurrentSettingsSet];
            }
            set
            {
                supportingPoints[m_WebViewingSetting.CurrentSettingsSet] = value;
            }
        }
        /// <summary>
        /// Assigning null empties the existing list rather than storing null, so this setter never
        /// puts null into the dictionary.
        /// </summary>
        public List<nqTraversingCameraCalibrationPosition> SupportingPointsNormal
        {
            get
            {
                return supportingPoints["NORMAL"];
            }
            set
            {
                if (value == null)
                {
                    supportingPoints["NORMAL"].Clear();
                }
                else supportingPoints["NORMAL"] = value;
            }
        }
        /// <summary>
        /// Same null handling as SupportingPointsNormal, for the "ALT1" list.
        /// </summary>
        public List<nqTraversingCameraCalibrationPosition> SupportingPointsAlt1
        {
            get
            {
                return supportingPoints["ALT1"];
            }
            set
            {
                if (value == null)
                {
                    supportingPoints["ALT1"].Clear();
                }
                else supportingPoints["ALT1"] = value;
            }
        }

        /// <summary>
        /// Fallback offset, used when the scan mode key is neither reflective key or its reflective
        /// slot is still Int32.MaxValue.
        /// </summary>
        public int YOffsetNormal
        {
            get;
            set;
        }

        public int YOffsetAlt1
        {
            get;
            set;
        }

        /// <summary>
        /// Any set name other than "NORMAL" is routed to the ALT1 offsets, so this property does
        /// not throw on an unknown name the way SupportingPoints does.
        /// </summary>
        [XmlIgnore]
        public int YOffset
        {
            get
            {
                return (m_WebViewingSetting.CurrentSettingsSet == "NORMAL")? GetYOffsetNormal(): GetYOffsetAlt1();
            }
            set
            {
                if(m_WebViewingSetting.CurrentSettingsSet == "NORMAL")
                {
                    SetYOffsetNormal(value);
                }
                else SetYOffsetAlt1(value);
            }
        }
       
        [XmlIgnore]
        public bool HasSupportingPoints { get { return SupportingPoints.Count > 0; } }

        [XmlIgnore]
        public bool ConsiderYPositionEntriesForPositioning { get; set; }

        /// <summary>
        /// Resolved anew on each access rather than cached in a field.
        /// </summary>
        private IDistortionService DistortionService => ServiceExtensions.Services[ServiceType.DistortionService] as IDistortionService;

        public nqTraversingCameraCalibrationPositions()
        {
            StepperMotorEndPointToleranceInMillimeter = 5.0;
        }
        /// <summary>
        /// Example: key "REFLECTIVE" with YOffsetNormalReflective still Int32.MaxValue breaks out
        /// of the switch and returns YOffsetNormal; any other key goes straight to YOffsetNormal.
        /// </summary>
        private int GetYOffsetNormal()
        {
            switch (GD.Settings.ScanModeInspectionSettingKeyName)
            {
                case "REFLECTIVE":
                    if (YOffsetNormalReflective != Int32.MaxValue) return YOffsetNormalReflective;
                    break;
                case "REFLECTIVE_BRIGHTFIELD":
                    if (YOffsetNormalReflectiveBright != Int32.MaxValue) return YOffsetNormalReflectiveBright;
                    break;
            }

            return YOffsetNormal;
        }

        private int GetYOffsetAlt1()
        {
            switch (GD.Settings.ScanModeInspectionSettingKeyName)
            {
                case "REFLECTIVE":
                    if (YOffsetAlt1Reflective != Int32.MaxValue) return YOffsetAlt1Reflective;
                    break;
                case "REFLECTIVE_BRIGHTFIELD":
                    if (YOffsetAlt1ReflectiveBright != Int32.MaxValue) return YOffsetAlt1ReflectiveBright;
                    break;
            }

            return YOffsetAlt1;
        }

        /// <summary>
        /// Writes only the slot for the current scan mode key, so a value set under "REFLECTIVE"
        /// leaves YOffsetNormal untouched and is read back only while that key is active.
        /// </summary>
        private void SetYOffsetNormal(int yOffset)
        {
            switch (GD.Settings.ScanModeInspectionSettingKeyName)
            {
                case "REFLECTIVE":
                    YOffsetNormalReflective = yOffset;
                    break;
                case "REFLECTIVE_BRIGHTFIELD":
                    YOffsetNormalReflectiveBright = yOffset;
                    break;
                default:
                    YOffsetNormal = yOffset;
                    break;
            }
        }

        /// <summary>
        /// Same slot selection as SetYOffsetNormal, applied to the ALT1 offsets.
        /// </summary>
        private void SetYOffsetAlt1(int yOffset)
        {
            switch (GD.Settings.ScanModeInspectionSettingKeyName)
            {
                case "REFLECTIVE":
                    YOffsetAlt1Reflective = yOffset;
                    break;
                case "REFLECTIVE_BRIGHTFIELD":
                    YOffsetAlt1ReflectiveBright = yOffset;
                    break;
                default:
                    YOffsetAlt1 = yOffset;
                    break;
            }
        }

        /// <summary>
        /// Pairs each entry's XPosition with its negated XOffset, ordered by XPosition; returns
        /// null for an empty set.
        /// </summary>
        private List<SupportingPoint> CreateLivePositions()
        {
            List<SupportingPoint> returnValue = new List<SupportingPoint>();
            List<nqTraversingCameraCalibrationPosition> tsp = supportingPoints[m_WebViewingSetting.CurrentSettingsSet];

            if (tsp.Count < 1) return null;

            List<nqTraversingCameraCalibrationPosition> ordered = tsp.OrderBy(x => x.XPosition).ToList();
            foreach (nqTraversingCameraCalibrationPosition item in ordered)
            {
                SupportingPoint sp = new SupportingPoint()
                {
                    Position = item.XPosition,
                    Offset = -item.XOffset
                };

                // The cast to object forces a reference comparison, so only the entry stored first
                // in the unsorted list gets offset 0, wherever it lands after sorting.
                if ((object)tsp[0] == (object)item)
                {
                    sp.Offset = 0;
                }

                returnValue.Add(sp);
            }
            return returnValue;
        }

        /// <summary>
        /// Example with no entries: 1000 steps at 0.01 mm/step and 0.1 mm/pixel give 100 pixels,
        /// mirrored to ReferenceImageWidth - 1 - 100 when SwapXPosition is set.
        /// </summary>
        public int ImagePositionFromStepperPosition(double stepperPosition, ITraversingCameraConfiguration settings)
        {
            List<nqTraversingCameraCalibrationPosition> source = supportingPoints[m_WebViewingSetting.CurrentSettingsSet].OrderBy(x => x.XTraverse_steps).ToList();
            if (source.Count < 1)
            {
                double returnValue = settings.StepperMotorResolution * stepperPosition / m_HardwareSettings.StripeCameraResolutionMM;
                if(settings.SwapXPosition)
                {
                    returnValue = settings.ReferenceImageWidth - 1 - returnValue;
                }
                return (int)returnValue;
            }

            if (source.Count == 1)
            {
                return CalculateImagePositionFromSingleSupportingPoint(source[0], stepperPosition, settings);
            }

            // XTraverse_steps is an int, so an exact match is only possible when stepperPosition
            // is a whole number.
            nqTraversingCameraCalibrationPosition query = source.Where(x => x.XTraverse_steps == stepperPosition).FirstOrDefault();
            if (query != null)
            {
                return query.CorrectedXPosition;
            }

            List<nqTraversingCameraCalibrationPosition> positionsLT = source.Where(x => x.XTraverse_steps < stepperPosition).ToList();
            List<nqTraversingCameraCalibrationPosition> positionsGT = source.Where(x => x.XTraverse_steps > stepperPosition).ToList();

            // Below the first entry or above the last, the position is extrapolated from the
            // nearest end entry by the single-entry formula.
            if (positionsLT.Count == 0)
            {
                return CalculateImagePositionFromSingleSupportingPoint(source[0], stepperPosition, settings);
            }

            if (positionsGT.Count == 0)
            {
                return CalculateImagePositionFromSingleSupportingPoint(source[source.Count - 1], stepperPosition, settings);
            }

            // positionsLT is in ascending order, so its last item is the nearest entry below;
            // positionsGT's first is the nearest above.
            nqTraversingCameraCalibrationPosition position1 = positionsLT[positionsLT.Count - 1];
            nqTraversingCameraCalibrationPosition position2 = positionsGT[0];

            int imageDelta = position2.CorrectedXPosition - position1.CorrectedXPosition;
            double stepperDelta = stepperPosition - position1.XTraverse_steps;
            // Never zero here, because stepperPosition lies strictly between the two entries.
            double stepperResolution = position2.XTraverse_steps - position1.XTraverse_steps;
            double positionDelta = stepperDelta / stepperResolution;

            // SwapXPosition is not applied here; the direction comes from the two entries'
            // CorrectedXPosition values. Example: (100 steps, 200 px) and (300 steps, 600 px) at
            // 150 steps give 200 + 400 * 0.25 = 300, truncated by the int cast.
            double returnValue2 = position1.CorrectedXPosition + (imageDelta * positionDelta);

            return (int)returnValue2;
        }

        /// <summary>
        /// Example: entry at 100 steps / 200 px, 150 steps, 0.01 mm/step, 0.1 mm/px: 50 steps are
        /// 0.5 mm, which is 5 px, giving 205, or 195 with SwapXPosition.
        /// </summary>
        protected int CalculateImagePositionFromSingleSupportingPoint(nqTraversingCameraCalibrationPosition position, double stepperPosition, ITraversingCameraConfiguration settings)
        {
            double stepDiff = stepperPosition - position.XTraverse_steps;
            double mmDiff = stepDiff * settings.StepperMotorResolution;
            double pDiff = mmDiff / m_HardwareSettings.StripeCameraResolutionMM;
            double returnValue = position.CorrectedXPosition + (settings.SwapXPosition?-pDiff:pDiff);

            return (int)returnValue;
        }

        public double StepperPositionFromImagePosition(int imageXPosition, ITraversingCameraConfiguration settings)
        {
            List<nqTraversingCameraCalibrationPosition> source = supportingPoints[m_WebViewingSetting.CurrentSettingsSet].OrderBy(x => x.CorrectedXPosition).ToList();
            // The swapped xPosition is used only in the no-entries case; the other branches pass
            // the raw imageXPosition and apply SwapXPosition inside the helpers.
            int xPosition = (settings.SwapXPosition)? settings.ReferenceImageWidth - 1 - imageXPosition : imageXPosition;
            if (source.Count < 1)
            {
                return m_HardwareSettings.StripeCameraResolutionMM * xPosition / settings.StepperMotorResolution;
            }

            if (source.Count == 1)
            {
                // Only the one-entry case uses undistortion; extrapolation past the ends with
                // several entries always uses the uncalibrated helper.
                if (DistortionService.Calibrated)
                {
                    return CalculateCalibratedStepperPosition(source[0], imageXPosition, settings);
                }
                else return CalculateStepperPositionFromSingleSupportingPoint(source[0], imageXPosition, settings);
            }

            nqTraversingCameraCalibrationPosition query = source.Where(x => x.CorrectedXPosition == imageXPosition).FirstOrDefault();
            if(query != null)
            {
                return query.XTraverse_steps;
            }

            List<nqTraversingCameraCalibrationPosition> positionsLT = source.Where(x => x.CorrectedXPosition < imageXPosition).OrderBy(x=>x.CorrectedXPosition).ToList();
            List<nqTraversingCameraCalibrationPosition> positionsGT = source.Where(x => x.CorrectedXPosition > imageXPosition).OrderBy(x => x.CorrectedXPosition).ToList();

            if(positionsLT.Count == 0)
            {
                return CalculateStepperPositionFromSingleSupportingPoint(source[0], imageXPosition, settings);
            }

            if (positionsGT.Count == 0)
            {
                return CalculateStepperPositionFromSingleSupportingPoint(source[source.Count - 1], imageXPosition, settings);
            }

            nqTraversingCameraCalibrationPosition position1 = positionsLT[positionsLT.Count - 1];
            nqTraversingCameraCalibrationPosition position2 = positionsGT[0];

            int stepperDelta = position2.XTraverse_steps - position1.XTraverse_steps;
            // The values are cast to double so the fraction survives. Example: (200 px, 100 steps)
            // and (600 px, 300 steps) at 300 px give 100 + 200 * 0.25 = 150 steps.
            double positionDelta = (double)(imageXPosition - position1.CorrectedXPosition) /
                                                (double)(position2.CorrectedXPosition - position1.CorrectedXPosition);

            double returnValue = position1.XTraverse_steps + stepperDelta * positionDelta;
            return returnValue;
        }

        /// <summary>
        /// Both pixels are undistorted before subtracting. The pixel difference then becomes
        /// millimetres and then steps, also divided by StepperMotorCorrectionFactor and
        /// HeightCompensationFactor. A zero factor gives Infinity or NaN rather than an exception,
        /// since this is double arithmetic.
        /// </summary>
        protected double CalculateCalibratedStepperPosition(nqTraversingCameraCalibrationPosition position, int imageXPosition, ITraversingCameraConfiguration settings)
        {
            var distortionService = DistortionService;

            double cp1 = distortionService.Undistort(imageXPosition);
            double cp2 = distortionService.Undistort(position.CorrectedXPosition);

            double pixelDiff = cp1 - cp2;
            double mmDiff = pixelDiff * m_HardwareSettings.StripeCameraResolutionMM;
            double stepDiff = mmDiff / settings.StepperMotorCorrectionFactor / settings.StepperMotorResolution / m_ScanModeInspectionSettings.HeightCompensationFactor;
            double returnValue = position.XTraverse_steps + (settings.SwapXPosition ? -stepDiff : stepDiff);

            return returnValue;
        }

        /// <summary>
        /// Example: entry at 200 px / 100 steps, 205 px, 0.1 mm/px, 0.01 mm/step: 5 px are 0.5 mm,
        /// which is 50 steps, giving 150, or 50 with SwapXPosition.
        /// </summary>
        protected double CalculateStepperPositionFromSingleSupportingPoint(nqTraversingCameraCalibrationPosition position, int imageXPosition, ITraversingCameraConfiguration settings)
        {
            int pDiff = imageXPosition - position.CorrectedXPosition;
            double mmDiff = pDiff * m_HardwareSettings.StripeCameraResolutionMM;
            double stepDiff = mmDiff / settings.StepperMotorResolution;

            double returnValue = position.XTraverse_steps + (settings.SwapXPosition ? -stepDiff : stepDiff);

            return returnValue;
        }

        /// <summary>
        /// Returns the XOffset of the last entry, in XPosition order, whose XPosition is not above
        /// x. Example: entries at 0, 100 and 200 with x = 150 give the offset at 100; x = -5 gives
        /// 0, and x = 50 with suppressFirst gives 0.
        /// </summary>
        public int GetXOffsetFromEntryBefore(int x, bool suppressFirst)
        {
            List<nqTraversingCameraCalibrationPosition> list = supportingPoints[m_WebViewingSetting.CurrentSettingsSet].OrderBy(e => e.XPosition).ToList();
            int previousIndex = -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].XPosition > x) break;
                previousIndex = i;
            }

            if (previousIndex == -1 || (previousIndex == 0 && suppressFirst)) return 0;    // 0 if x is before first entry

            return list[previousIndex].XOffset;
        }

        /// <summary>
        /// Adds the YOffset of the first entry in stored (unsorted) order of the current set; with
        /// no entries, yInput is returned unchanged.
        /// </summary>
        public int CalculateYPosition(int yInput)
        {
            var points = CreateLivePositions();
            List<nqTraversingCameraCalibrationPosition> ordered = supportingPoints[m_WebViewingSetting.CurrentSettingsSet];
            if (ordered.Count < 1)
                return yInput;

             var zeroPoint = ordered[0];

            return yInput + zeroPoint.YOffset;
        }

        /// <summary>
        /// Position/offset pair produced by CreateLivePositions.
        /// </summary>
        private class SupportingPoint
        {
            public int Position { get; set; }
            public int Offset { get; set; }
        }
    }
}

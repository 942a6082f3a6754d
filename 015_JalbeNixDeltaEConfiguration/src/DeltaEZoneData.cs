/*
 * Models one delta-E zone as a pixel center, two reference color strings and a millimeter center
 * worked out through the shared calibration calculator. Center_mm starts as (NaN, NaN), and
 * IsCalibrated reads it, so a zone counts as calibrated only after SetMillimeterCoordinates has
 * run. CenterCalibrated maps between calibrated and raw positions, and setting it rewrites Center
 * and then Center_mm.
 */
using JalbeNix.InspectionFeatureLogic.Calibration;
using System;
using System.Windows;
using System.Xml.Serialization;
using TubeContracts;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features.DeltaE;

namespace JalbeNix.DeltaE.Configuration
{
    public sealed class DeltaEZoneData : IEquatable<DeltaEZoneData>, IDeltaEZoneData, ICalibratableZone
    {
        public Point Center { get; set; }
        public string ProcessingColorOnReferenceImage { get; set; }
        public string ProcessingLabColorOnReferenceImage { get; set; }

        /// <summary>
        /// Both millimeter coordinates must be numbers; one NaN axis is enough to report false.
        /// </summary>
        public bool IsCalibrated
        {
            get
            {
                return
                    !Double.IsNaN(Center_mm.X) &&
                    !Double.IsNaN(Center_mm.Y);
            }
        }

        /// <summary>
        /// Derived from Center and not serialized; before calibration the getter hands back the raw
        /// Center unchanged.
        /// </summary>
        [XmlIgnore]
        public Point CenterCalibrated
        {
            get
            {
                if (!IsCalibrated) { return Center; }
                return ImageCorrection.ToCalibrated(Center);
            }
            set
            {
                // Center is written first because SetMillimeterCoordinates reads it to compute the
                // millimeter values.
                Center = ImageCorrection.FromCalibrated(value);
                SetMillimeterCoordinates();
            }
        }

        /// <summary>
        /// Each read returns the shared ImageCorrectionControl instance, so every zone uses the
        /// same correction.
        /// </summary>
        public ICalibrationCalculator ImageCorrection
        {
            get { return ImageCorrectionControl.Instance; }
        }

        public Point Center_mm { get; set; } = new Point(Double.NaN, Double.NaN);

        public bool Equals(DeltaEZoneData other)
        {
            if (other == null) { return false; }
            return
                Center == other.Center &&
                Center_mm == other.Center_mm &&
                ProcessingColorOnReferenceImage == other.ProcessingColorOnReferenceImage &&
                ProcessingLabColorOnReferenceImage == other.ProcessingLabColorOnReferenceImage;
        }

        public void SetMillimeterCoordinates()
        {
            // Converts the uncalibrated pixel Center, not the calibrated one, into millimeters.
            Center_mm = new Point(
                ImageCorrection.UncalibratedXToMillimeter(Center.X),
                ImageCorrection.UncalibratedYToMillimeter(Center.Y));
        }
    }
}

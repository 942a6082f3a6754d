/*
 * Distance measurement result: measured distance and difference, failure, icon-based results for
 * the zone and its partner, inspected rectangles, lane mask, and CSV or display text.
 */
using System.Collections.Generic;
using System.Drawing;

using TubeContracts.Enums;

namespace TubeContracts.Inspection
{
    public interface IMeasurementResult
    {
        string CsvString { get; }

        double DifferenceInMillimeter { get; }

        bool Failed { get; }

        IIconBasedMeasurementResult IconBasedMeasurementResult { get; set; }

        IIconBasedMeasurementResult IconBasedMeasurementResultOfPartner { get; set; }

        double MeasuredDistance { get; set; }

        MeasurementFailure MeasurementError { get; set; }

        bool Succeeded { get; }

        IEnumerable<Rectangle> InspectedRects { get; }

        /// <summary>
        /// CsvString has no setter. The text is built here from the zone id, with isAbsolute
        /// defaulting to false.
        /// </summary>
        void CreateCsvString(int zoneId, bool isAbsolute = false);

        /// <summary>
        /// When omitted, evaluationDelta defaults to 0.
        /// </summary>
        void SetDifferenceInMillimeter(double differenceInMillimeter, double evaluationDelta = 0);

        string ToDisplayString(bool isAbsolute = false);

        LaneImageMask LaneMask { get; }

        int ID { get; }
    }
}

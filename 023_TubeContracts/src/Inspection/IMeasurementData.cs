/*
 * Setup of a measurement shape: its reticles, plus and minus tolerances in millimetres,
 * orientation, evaluation and processing modes, and a pass/fail state with display text.
 */
using System.Collections.Generic;
using TubeContracts.Enums;

namespace TubeContracts.Inspection.Features.Measurement
{
    public interface IMeasurementData : IShapeData
    {
        IList<IReticleData> ReticlesGeneric { get; }
        double NegativeToleranceInMillimeter { get; set; }
        double PositiveToleranceInMillimeter { get; set; }
        MeasurementOrientation Orientation { get; set; }
        GrayValueProfileEvaluationMode EvaluationMode { get; set; }
        DistanceMonitoringProcessingMethod ProcessingMethod { get; set; }

        /// <summary>
        /// Set only through SetResult, together with the text shown.
        /// </summary>
        bool Failed { get; }
        /// <summary>
        /// Unlike Failed, ReferenceFailed has a public setter and can be changed directly.
        /// </summary>
        bool ReferenceFailed { get; set; }

        int EdgeThreshold { get; }

        /// <summary>
        /// Search sizes are returned in pixels for the resolution passed in, so callers must supply
        /// the current resolution.
        /// </summary>
        int IconBasedRegistrationSearchSizeXInPixel(double resolution);
        int IconBasedRegistrationSearchSizeYInPixel(double resolution);

        void SetResult(bool failed, string displayResult);
    }
}

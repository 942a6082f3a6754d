/*
 * Declares the pieces used for distance monitoring: a per-zone defect history record, a zone that
 * measures a live buffer from a registration offset, resolution and repeat height, and a
 * processing method with separate live and reference passes.
 */
using Native;
using Brilato.Core.ImageProcessing;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.Features;
using TubeContracts.Enums;

namespace Brilato.Core.DistanceMonitoring {
  public struct DefectHistoryElement {
    public int Repeat;
    public int ZoneId;
    public double Result;
    public MeasurementFailure ErrorCode;
    public IIconBasedMeasurementResult IconBasedResultData;
    public IIconBasedMeasurementResult IconBasedResultDataOfPartner;
    public bool IsAbsolute;
  }

  public interface IDistanceMonitoringZone {
    TubeContracts.Inspection.LaneImageMask LanesMask { get; }
    MeasurementResult DoMeasure(IExclusiveNativeBuffer liveImage, int registrationX, double resolution, double repeatHeightMM);
  }

  public interface IProcessingMethod {
    double DistanceMeasured { get; }

    /// <summary>
    /// Live and reference passes take the same parameter struct and each reports a
    /// MeasurementFailure through its out parameter alongside the bool.
    /// </summary>
    bool ProcessLive(ProcessingMethodParameters p, out MeasurementFailure result);

    bool ProcessReference(ProcessingMethodParameters p, out MeasurementFailure result);
  }
}

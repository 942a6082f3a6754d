/*
 * Splits statistics into an input side and a reporting side. The input interface takes stripe line
 * counters, hardware timestamps and camera-count synchronisation and exposes accumulated lines;
 * the service interface reports processed lines, lag, speed and overload, is told of processed
 * repeats, and raises overrun and LED-reset events.
 */
namespace Brilato.Core {
  public interface IStatisticsInputService {
    long[] AccumulatedLines { get; }
    long AccumulatedMasterLines { get; }
    double AverageMachineSpeed_m_per_sec { get; }
    long LinesWaitingForBeeingProcessed { get; set; }

    void FillTimeStamps(ulong hardwareTimestamp);

    void NewStripeArrived(CamLineCounters lineInfo);

    void SynchroniseStatisticCounters(int cams);

    void ResetAverageMachineSpeedStatistic();
  }

  public interface IStatisticsService {
    double AverageMachineSpeed_m_per_sec { get; }

    long CurrentLastProcessedLines { get; }

    long LineLag { get; }

    bool LEDSet { get; set; }

    long LinesWaitingForBeeingProcessed { get; set; }

    long ProcessedLines { get; }

    bool SystemOverloaded { get; }

    event StatisticsService.NewDataOverrunDelegate NewDataOverrunEvent;

    event StatisticsService.ResetStatusLedDelegate ResetStatusLedEvent;

    void RepeatProcessed(long numberOfNewlyProcessedLines);

    void Reset();

    void ResetCurrentLastProcessedLinesCounters();
  }
}

using JalbeNix.ServiceRegistry;
using System;
using TubeContracts.Configuration;

namespace JalbeNix.QLink.Services
{
  /// <summary>
  /// Holds the repeat position used to sync the rewinder with the camera.
  /// </summary>
  public class QLinkRewinderSyncInfo : IQLinkRewinderSyncInfo
  {
    readonly double m_AvgRepeatHeight_lines;



    public QLinkRewinderSyncInfo(double currentAvgRepeatHeight_lines, int repeatCounterTotal, double cameraRepeat, int syncPositon, bool manual)
    {
      CameraRepeat = cameraRepeat;
      TubeScanRepeatIndex = repeatCounterTotal;
      m_AvgRepeatHeight_lines = currentAvgRepeatHeight_lines;
      // A non-zero configured offset, in lines, moves an automatic sync position forward by whole
      // repeats, rounded up, once an average repeat height is known.
      if (manual || m_RewinderConfiguration.SynchronizationOffset==0 || m_AvgRepeatHeight_lines==0)
        SyncPosition = syncPositon;
      else
        SyncPosition = syncPositon +GetRepeats(m_RewinderConfiguration.SynchronizationOffset);
    }

    public double CameraRepeat { get; }

    public int TubeScanRepeatIndex { get; }

    private int GetRepeats(long distance_lines)
    {
      // For example, 2500 lines at 1000 lines per repeat gives 3.
      return (int)Math.Ceiling(((double)distance_lines) / m_AvgRepeatHeight_lines);
    }
    /// <summary>
    /// A positive value means the camera repeat is ahead of the sync position.
    /// </summary>
    public double RepeatOffset => (CameraRepeat - SyncPosition);


    public int SyncPosition { get; }
    private IQLinkRewinderSettings m_RewinderConfiguration => ServiceExtensions.Settings[SettingsType.QLinkRewinderConfiguration] as IQLinkRewinderSettings;
  }
}

using System.Xml.Serialization;
using AuxiliaryFunctions.IO;

namespace Brilato.Core
{
public class nqSystemSettingSnapshotRecording
  {

    // operation of all defined services (like pipe detection) is automatically recored in the persistent session folder:
    public string SnapshotDestination = nqDirectory.pathSnapshot;
    /// <summary>
    /// Default minimum distance between snapshots is 100000.
    /// </summary>
    public double SnapshotMinimumDistance = 100000;
    /// <summary>
    /// No default; null unless set from configuration.
    /// </summary>
    public string SnapshotImageFileFormat;
    public bool SnapshotRecordingActivated;
  }
}

/*
 * Holds the snapshot recording options kept in the system settings store, each behind a property
 * whose setter raises a change notification only when the new value differs from the stored one.
 * None of the setters limits or converts its value, and Types tags the object as SnapshotRecording
 * settings.
 */
using JalbeNix.ServiceRegistry;
using AuxiliaryFunctions;
using System.Collections.Generic;
using System.ComponentModel;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core
{
  /// <summary>
  /// Declaration of snapshot recording settings.
  /// </summary>
  [StoreIn(StoreIn.SystemSettings)]
  public class SnapshotRecordingSettings : NotifyPropertyChanged, ISettings
  {
    #region fields

    /// <summary>
    /// The default destination is read from the snapshot directory path when the object is created.
    /// </summary>
    private string m_SnapshotDestination = AuxiliaryFunctions.IO.Directories.PathSnapshot;
    /// <summary>
    /// No default is given, so the format stays null until it is set.
    /// </summary>
    private string m_SnapshotImageFileFormat;
    /// <summary>
    /// 0.1 * 1e6 evaluates to 100000; the setter stores later values unchanged, with no unit
    /// conversion.
    /// </summary>
    private double m_SnapshotMinimumDistance = 0.1 * 1e6;      // 100'000um = 100mm.
    private bool m_SnapshotRecordingActivated;

    #endregion fields

    #region public properties

    /// <summary>
    /// Destination of snapshot records.
    /// </summary>
    [Description("Destination of snapshot records.")]
    public string SnapshotDestination
    {
      get { return m_SnapshotDestination; }
      set
      {
        // String != compares contents, so assigning an equal string, or null over null, raises no
        // notification.
        if (value != m_SnapshotDestination)
        {
          m_SnapshotDestination = value;
          NotifyPropertyChange("SnapshotDestination");
        }
      }
    }

    /// <summary>
    /// Image file format of snapshot records.
    /// </summary>
    [Description("Image file format of snapshot records.")]
    public string SnapshotImageFileFormat
    {
      get { return m_SnapshotImageFileFormat; }
      set
      {
        if (value != m_SnapshotImageFileFormat)
        {
          m_SnapshotImageFileFormat = value;
          NotifyPropertyChange("SnapshotImageFileFormat");
        }
      }
    }

    /// <summary>
    /// Minimum distance in millimeter between consecutive snapshots.
    /// </summary>
    [Description("Minimum distance in millimeter between consecutive snapshots.")]
    public double SnapshotMinimumDistance
    {
      get { return m_SnapshotMinimumDistance; }
      set
      {
        // Doubles are compared exactly, so any value differing even slightly from the stored one
        // is stored and reported.
        if (value != m_SnapshotMinimumDistance)
        {
          m_SnapshotMinimumDistance = value;
          NotifyPropertyChange("SnapshotMinimumDistance");
        }
      }
    }

    /// <summary>
    /// Is snapshot recording currently activated.
    /// </summary>
    [Description("Is snapshot recording currently activated.")]
    public bool SnapshotRecordingActivated
    {
      get { return m_SnapshotRecordingActivated; }
      set
      {
        if (value != m_SnapshotRecordingActivated)
        {
          m_SnapshotRecordingActivated = value;
          NotifyPropertyChange("SnapshotRecordingActivated");
        }
      }
    }

    /// <summary>
    /// Gets the settigs type of the settings.
    /// </summary>
    public IEnumerable<SettingsType> Types { get { return new[] { SettingsType.SnapshotRecording }; } }

    #endregion public properties
  }
}

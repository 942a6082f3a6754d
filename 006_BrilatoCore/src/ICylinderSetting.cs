/*
 * Describes a named cylinder setting with change notification: read-only real length, editable
 * tracking offset, user-entered length and validity.
 */
using System.ComponentModel;

namespace Brilato.Core {
  public interface ICylinderSetting : INotifyPropertyChanged {
    string Name { get; set; }
    double RealLengthMM { get; }
    double TrackingLengthOffsetMM { get; set; }
    double UserEnteredLengthMM { get; set; }
    bool IsValid { get; set; }
  }
}

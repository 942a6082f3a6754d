/*
 * Enumerates nine sequential task kinds, including normal inspection, timeout, break, defect
 * display and emergency inspection restart.
 */
using Native;

namespace Brilato.Core {
  public enum SequentialTaskType {
    ReinitBlobFilter,
    NormalInspection,
    TimeOut,
    Break,
    SpecialFromDefectQueue,
    ShowDefectImage,
    SpecialFromRollMapContinue,
    SpecialShowLastDefaultLiveView,
    EmergencyRestartInspection
  }
}

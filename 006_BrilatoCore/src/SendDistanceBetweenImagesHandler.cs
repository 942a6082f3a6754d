/*
 * Callback handing over a ResetTriggerOffsetControl whose PerformOperation applies the stored
 * trigger offset.
 */
using TubeHardware;

namespace Brilato.Core {
  public delegate void SendDistanceBetweenImagesHandler(ResetTriggerOffsetControl resetTriggerOffsetControl);
}

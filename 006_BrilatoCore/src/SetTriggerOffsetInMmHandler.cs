/*
 * Callback taking trigger offset, image distance and encoder resolution in millimetres, plus a
 * correction factor.
 */
using System;

namespace Brilato.Core {
  public delegate void SetTriggerOffsetInMmHandler(Double aTriggerOffset_mm, Double aDistanceBetweenImages_mm, Double aEncoderResolution_mm, Double aCorrectionFactor);
}

/*
 * Captures a trigger offset, image distance, encoder resolution and correction factor with two
 * callbacks so applying them can happen later. PerformOperation hands the stored values to the
 * setter callback, then invokes the completion callback; in DEBUG builds it first checks the
 * calling thread's name.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Brilato.Core;

namespace TubeHardware {
  public class ResetTriggerOffsetControl {
    /// <summary>
    /// Runs only after the setter returns; if the setter throws, the exception propagates and this
    /// callback is skipped.
    /// </summary>
    readonly SenderHandler doneEvent;
    readonly SetTriggerOffsetInMmHandler SetTriggerOffsetInMm;
    readonly Double aTriggerOffset_mm;

    Double aDistanceBetweenImages_mm;
    Double aEncoderResolution_mm;
    Double aCorrectionFactor;

    public ResetTriggerOffsetControl(SenderHandler aDoneEvent,
      SetTriggerOffsetInMmHandler aSetTriggerOffsetInMm,
      Double aTriggerOffset_mm,
      Double aDistanceBetweenImages_mm,
      Double aEncoderResolution_mm,
      Double aCorrectionFactor) {
      this.doneEvent = aDoneEvent;
      this.SetTriggerOffsetInMm = aSetTriggerOffsetInMm;
      this.aTriggerOffset_mm = aTriggerOffset_mm;
      this.aDistanceBetweenImages_mm = aDistanceBetweenImages_mm;
      this.aEncoderResolution_mm = aEncoderResolution_mm;
      this.aCorrectionFactor = aCorrectionFactor;
    }

    /// <summary>
    /// The Conditional attribute drops every call to this method from non-DEBUG builds, so release
    /// builds never check the thread.
    /// </summary>
    [Conditional("DEBUG")]
    void _PerformDebug() {
      if(!Thread.CurrentThread.Name.Contains("EventHandlerScheduler")) {
        Exception e1 = new Exception("wrong thread: Name=" + Thread.CurrentThread.Name);
        throw e1;
      }
    }

    public unsafe void PerformOperation() {
      _PerformDebug();

      SetTriggerOffsetInMm(this.aTriggerOffset_mm,
        this.aDistanceBetweenImages_mm,
        this.aEncoderResolution_mm,
        this.aCorrectionFactor);

      // and send back a completed event
      doneEvent();
    }
  }
}

/*
 * Callback for reference image sequence progress: current and total image counts, completion flag,
 * ring buffer and its top-line, LED-code and used-size values.
 */
using Native;
using System;

namespace Brilato.Core {
  public delegate void ImageSequenceProgressHandler(ExclusiveNativeBuffer referenceImageSequence, Int32 currentImage, Int32 totalImages, bool complete, ExclusiveNativeBuffer ringBuffer, int repeatTopLine, int ledCodeTopLine, int usedRows, int usedColumns);
}

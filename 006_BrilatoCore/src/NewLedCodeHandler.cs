/*
 * Callback for a new LED code value at an absolute line position, with repeat counters.
 */
using System;

namespace Brilato.Core {
  public delegate void NewLedCodeHandler(Int64 lineAbsolutePosition, Int32 value, Int32 repeatCounterTotalOfSequenceStart, Int32 repeatCounterTotalCurrent);

}

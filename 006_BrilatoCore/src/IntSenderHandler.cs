/*
 * Callback delegate that passes a single Int32 value to its subscribers.
 */
using System;

namespace Brilato.Core {
  public delegate void IntSenderHandler(Int32 value);
}

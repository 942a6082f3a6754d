/*
 * Defines integer codes for foreground, background and ignore pixels, plus an all-ones background
 * mask.
 */
using System;

namespace Brilato.Core.ImageProcessing {

  public static class Constants {
    public const Int32 Foreground = 0x00;
    public const uint BackgroundMask = 0xFFFFFFFF;
    public const Int32 Background = 0xFF;
    public const Int32 Ignore = 0x02;
  }
}

/*
 * Carries image geometry for raw access: start and end coordinates, width, height, stride, start
 * pointer.
 */
using System;

namespace Brilato.Core.ImageProcessing {

  public struct DataInfo {
    public Int32 EndX, EndY, ImageHeight, ImageWidth, Stride, StartX, StartY;
    public IntPtr StartPointer;

  }
}

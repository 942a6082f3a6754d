/*
 * Labels connected components from a source into a target image, returning an Int32 and a stride
 * through ref.
 */
using System;

namespace Brilato.Core.ImageProcessing {

  public interface IConnectedComponentLabeling {
    Int32 Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, Int32 stride, Int32 width, Int32 height, ref Int32 strideApplied);
  }
}

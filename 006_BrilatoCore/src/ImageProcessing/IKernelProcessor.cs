/*
 * Reduces a Kernel to a single byte result through one method.
 */
using System;

namespace Brilato.Core.ImageProcessing {

  public interface IKernelProcessor {
    Byte Process(Kernel kernel);

  }
}

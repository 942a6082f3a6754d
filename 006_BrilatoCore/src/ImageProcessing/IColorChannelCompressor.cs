/*
 * Compresses four uint values, or values behind a source pointer, into a target pointer;
 * ByteOrderInverse is settable.
 */
namespace Brilato.Core.ImageProcessing {

  public interface IColorChannelCompressor {
    bool ByteOrderInverse { set; get; }

    unsafe void Compress(uint sourceValue0, uint sourceValue1, uint sourceValue2, uint sourceValue3, uint* targetImagePointer);

    unsafe void Compress(uint* sourceImagePointer, uint* targetImagePointer);
  }
}

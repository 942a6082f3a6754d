/*
 * Wraps an ExclusiveNativeBuffer and sets its rows and columns in use on construction. Stride and
 * Width both return four times the buffer's Width, and Height returns its RowsInUse.
 */
using Native;
using System;

namespace Brilato.Core.ImageProcessing
{
  /// <summary>
  /// This class provides an image buffer with 1 byte per pixel.
  /// </summary>
  public class ByteImageBuffer
  {
    private int bytesPerRow;

    public ByteImageBuffer(ExclusiveNativeBuffer buffer, int rowsInUse)
    {
      // This changes the buffer passed in, so other holders of it see the new values.
      buffer.RowsInUse = rowsInUse;
      buffer.ColumnsInUse = buffer.Width;
      Buffer = buffer;
      bytesPerRow = buffer.Width * 4;
    }

    public ExclusiveNativeBuffer Buffer { get; private set; }
    public int Stride { get { return bytesPerRow; } }
    public int Width { get { return bytesPerRow; } }
    public int Height { get { return Buffer.RowsInUse; } }

    public IntPtr MemoryPtr { get { return Buffer.MemoryPtr; } } 

    public void Clear()
    {
      Buffer.Clear();
    }

    public void Clear(byte clearByte)
    {
      Buffer.Clear(clearByte);
    }
  }
}

/*
 * Copies a rectangular region (Roi) of a grayscale or 32-bit color image into a target image, one
 * row at a time. It checks the target size first. It then picks byte or uint pointers by looking
 * at the stride, takes the start pointers and the line count from base-class helpers, and copies
 * each row with one block copy.
 */
namespace Brilato.Core.ImageProcessing
{
  using System;

  public class CopyImagePart : ImageTranslateTask
  {
    private System.Drawing.Rectangle? imageRoi;
    public override unsafe void Execute(
      IntPtr sourceImagePointer,
      IntPtr targetImagePointer,
      int stride,
      int width,
      int height
      )
    {
      // With no region set, the whole image is copied; the region is stored back on the task and
      // is taken again from the image size on later runs.
      if (this.Roi == null || this.Roi == this.imageRoi)
      {
        this.Roi = new System.Drawing.Rectangle(0, 0, width, height);
        this.imageRoi = this.Roi;
      }

      this.CheckTargetImageSize(width, height);

      System.Drawing.Rectangle roi = this.Roi.Value;

      // A stride at most 3 greater than the width means one byte per pixel plus row padding. For
      // example, width 101 with stride 104 is grayscale, while a 32-bit row is far wider in bytes
      // than its pixel width.
      bool isSourceGrayscale = stride - width < 4; // Padding

      // For color, the strides count uint pixels, not bytes, so a row advance equals the image
      // width.
      int strideSrc = isSourceGrayscale ? stride : width;
      int strideDst = isSourceGrayscale ? ImageTask.GetStrideGrayFromWidth(this.TargetImageSize.Width) : this.TargetImageSize.Width;
      int numberOfLinesToProcess = this.NumberOfLinesToProcess;
      // The byte count per row depends on the format, because a color pixel takes four bytes.
      int numberOfBytesToProcesPerLine = this.GetNumberOfBytesToProcessPerLine(isSourceGrayscale);

      if (isSourceGrayscale)
      {
        byte* ptrSrc, ptrDst;
        this.GetStartPointersGray(sourceImagePointer, targetImagePointer, strideSrc, strideDst, out ptrSrc, out ptrDst);

        for (int lines = 0; lines < numberOfLinesToProcess; lines++)
        {
          ImageTask.CopyImageData(
            (IntPtr)ptrSrc,
            (IntPtr)ptrDst,
            numberOfBytesToProcesPerLine);
          // The pointer arithmetic moves by element size, so the same stride value means bytes
          // here and 4-byte pixels in the color branch.
          ptrSrc += strideSrc;
          ptrDst += strideDst;
        }
      }
      else
      {
        uint* ptrSrc, ptrDst;
        this.GetStartPointersColorToColor(sourceImagePointer, targetImagePointer, strideSrc, strideDst, out ptrSrc, out ptrDst);

        for(int lines = 0; lines < numberOfLinesToProcess; lines++)
        {
          ImageTask.CopyImageData(
            (IntPtr)ptrSrc,
            (IntPtr)ptrDst,
            numberOfBytesToProcesPerLine);

          ptrSrc += strideSrc;
          ptrDst += strideDst;
        }
      }
    }
  }
}

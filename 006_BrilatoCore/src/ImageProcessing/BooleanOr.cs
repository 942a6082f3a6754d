/*
 * ORs each 32-bit source pixel into the target pixel at the same place, inside the execution
 * region only.
 */
using System;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
  public class BooleanOr : ImageTask
  {
    public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      ExecutionInfo executionInfo = GetExecutionInfo(width, height);
      Rectangle roi = executionInfo.Roi;
      // A row padding under four gives stride / 4 as the row step, otherwise width: stride 4000
      // and width 1000 give 1000, while stride 1002 and width 1000 give 250.
      int columnsInUse = stride - width < 4 ? stride / 4 : width;
      uint* source = (uint*)executionInfo.GetStartPointer((int*)sourceImagePointer, columnsInUse);
      uint* targetArray = (uint*)executionInfo.GetStartPointer((int*)targetImagePointer, columnsInUse);
      uint* sourcePtr;
      uint* target;

      for (int y = roi.Top; y < roi.Bottom; y++)
      {
        sourcePtr = source;
        target = targetArray;
        for (int x = roi.Left; x < roi.Right;x++, sourcePtr++, target++)
        {
          *target = *sourcePtr | *target;
        }
        source += columnsInUse;
        targetArray += columnsInUse;
      }
    }
  }
}

/*
 * Maps each 32-bit pixel in the execution region through a colour table and copies pixels with no
 * entry unchanged. It writes over the source when the destination pointer is zero. Lookups compare
 * full ARGB values, alpha included.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Brilato.Core.ImageProcessing
{
    public class ColorReplace : ImageTask
    {
        private Dictionary<uint, uint> mapping = new Dictionary<uint, uint>();

        public void AddColor(Color src, Color dest)
        {
            // Dictionary.Add throws ArgumentException when the same source colour is added twice.
            mapping.Add((uint)src.ToArgb(), (uint)dest.ToArgb());
        }

        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr destImagePointer, int stride, int width, int height)
        {
            ExecutionInfo executionInfo = GetExecutionInfo(width, height);
            Rectangle roi = executionInfo.Roi;
            uint* source = (uint*)executionInfo.GetStartPointer((int*)sourceImagePointer, width);
            uint* destArray = destImagePointer == IntPtr.Zero ? source : (uint*)executionInfo.GetStartPointer((int*)destImagePointer, width);
            uint* sourcePtr;
            uint* dest;

            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                sourcePtr = source;
                dest = destArray;
                for (int x = roi.Left; x < roi.Right; x++, sourcePtr++, dest++)
                {
                    *dest = GetColor(*sourcePtr);
                }
                source += width;
                destArray += width;
            }
        }

        private uint GetColor(uint color)
        {
            uint result;
            if (mapping.TryGetValue(color, out result))
            {
                return result;
            }

            return color;
        }

    }
}

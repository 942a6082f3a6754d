/*
 * Maps odd pixel sizes to list indices and back, keeping 0 as 0. Pixel 3 gives index 1 and pixel 5
 * gives index 2; going back, index 2 gives pixel 5.
 */
using System;

namespace Brilato.Core.Converter
{
    public class PixelToSelectedIndexConverter : ConverterBase<PixelToSelectedIndexConverter, int, int>
    {
        public override int Convert(int pixel)
        {
            return pixel != 0 ? (pixel - 3) / 2 + 1 : 0;
        }

        public override int ConvertBack(int index)
        {
            return index != 0 ? (index - 1) * 2 + 3 : 0;
        }
    }
}

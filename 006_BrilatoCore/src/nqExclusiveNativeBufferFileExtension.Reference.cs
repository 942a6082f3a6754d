using System.Runtime.InteropServices;
using Native;
using TubeRecorder.DefectFile;

namespace Brilato.Core
{
    static public partial class nqExclusiveNativeBufferFileExtension
    {
        /// <summary>
        /// The image of a defect-file entry (the reference image of a reference entry) into the
        /// buffer, which takes on the entry's size. The entry holds the rows in use one after the
        /// other, each the columns in use times the bytes per pixel, as WriteToStream lays a
        /// buffer down.
        /// </summary>
        public static unsafe void AsReferenceImageToBuffer(ExclusiveNativeBuffer aBuffer, DefectFileEntryData aEntryData)
        {
            aBuffer.RowsInUse = (int)aEntryData.AssociatedReferenceRowsInUse;
            aBuffer.ColumnsInUse = (int)aEntryData.AssociatedReferenceColumnsInUse;

            int rowLength = aBuffer.ColumnsInUse * aBuffer.BytesPerPixel;
            for (int y = 0; y < aBuffer.RowsInUse; y++)
                Marshal.Copy(aEntryData.ImageData, y * rowLength, (System.IntPtr)aBuffer.Row(y), rowLength);
        }
    }
}

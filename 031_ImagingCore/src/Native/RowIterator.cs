using System.Drawing;
using TubeContracts.Inspection.Buffers;

namespace Native
{
    /// <summary>
    /// Walks the rows of a rectangle of a buffer (ring rows wrap like the buffer's own rows). The
    /// columns are moved right by regX, as CopyRectangle reads its source, so the rectangle
    /// follows the horizontal registration of a repeat.
    /// </summary>
    public unsafe class RowIterator
    {
        private readonly IExclusiveNativeBuffer m_Buffer;
        private readonly Rectangle m_Rect;
        private readonly int m_RegX;
        private int m_Y;

        public RowIterator(Rectangle rect, IExclusiveNativeBuffer buffer, int regX)
        {
            m_Rect = rect;
            m_Buffer = buffer;
            m_RegX = regX;
            m_Y = rect.Top;
        }

        public bool HasLine => m_Y < m_Rect.Bottom;

        /// <summary>The first byte of the rectangle in the current row.</summary>
        public byte* Line => ExclusiveNativeBuffer.RowOf(m_Buffer, m_Y) + (m_Rect.Left + m_RegX) * m_Buffer.BytesPerPixel;

        /// <summary>Bytes of the rectangle in a row.</summary>
        public int LineLength => m_Rect.Width * m_Buffer.BytesPerPixel;

        public void NextLine()
        {
            m_Y++;
        }
    }
}

using System;

namespace JalbeNix.AuxiliaryInspection
{
    /// <summary>
    /// Finds defects that come back at the same place of the repeat: the repeat is split into
    /// cells of the recurring-defects grid, and each cell keeps whether it had a defect in each of
    /// the last <c>history</c> repeats. A defect is recurring when its cell had one in at least
    /// <c>minimumInHistory</c> of them (this repeat included).
    /// </summary>
    public class RecurringDefects
    {
        private readonly int m_GridWidth;
        private readonly int m_GridHeight;
        private readonly int m_Columns;
        private readonly int m_MinimumInHistory;
        private readonly bool[][] m_History;
        private int m_Current;

        public RecurringDefects(int width, int height, int gridWidth, int gridHeight, int history, int minimumInHistory)
        {
            m_GridWidth = Math.Max(1, gridWidth);
            m_GridHeight = Math.Max(1, gridHeight);
            m_Columns = (width + m_GridWidth - 1) / m_GridWidth;
            int rows = (height + m_GridHeight - 1) / m_GridHeight;
            m_MinimumInHistory = minimumInHistory;
            m_History = new bool[Math.Max(1, history)][];
            for (int i = 0; i < m_History.Length; i++)
                m_History[i] = new bool[m_Columns * rows];
        }

        /// <summary>
        /// Books a defect (<paramref name="isDefect"/> not 0) at <paramref name="x"/>, <paramref name="y"/>
        /// for this repeat and tells whether defects recur in its cell.
        /// </summary>
        public bool IsRecurringDefect(int x, int y, uint isDefect)
        {
            int cell = y / m_GridHeight * m_Columns + x / m_GridWidth;
            if (isDefect != 0)
                m_History[m_Current][cell] = true;
            int count = 0;
            foreach (var repeat in m_History)
                if (repeat[cell])
                    count++;
            return isDefect != 0 && count >= m_MinimumInHistory;
        }

        /// <summary>The next repeat: its slot takes the place of the oldest one.</summary>
        public void NextRepeat()
        {
            m_Current = (m_Current + 1) % m_History.Length;
            Array.Clear(m_History[m_Current], 0, m_History[m_Current].Length);
        }
    }
}

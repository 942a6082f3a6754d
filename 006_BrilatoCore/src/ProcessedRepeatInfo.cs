/*
 * Stores a repeat number and a line as one pair. Get and Set share one lock, so a reader never
 * gets the repeat from one Set call with the line from another.
 */
namespace Brilato.Core
{
    public class ProcessedRepeatInfo
    {
        private int m_repeat;
        private long m_line;

        private object m_lock = new object();

        public (int repeat, long line) Get()
        {
            lock (m_lock)
            {
                return (m_repeat, m_line);
            }
        }

        public void Set(int repeat, long line)
        {
            lock (m_lock)
            {
                m_repeat = repeat;
                m_line = line;
            }
        }
    }
}

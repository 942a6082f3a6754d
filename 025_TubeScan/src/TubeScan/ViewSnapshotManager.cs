/*
 * Stores and returns the latest ViewSnapshot under a lock, so copying the multi-field struct in
 * Get or Set can't interleave with another thread's write and mix fields of two snapshots.
 */
using Native;

namespace TubeScan
{
    internal class ViewSnapshotManager
    {
        private object m_Lock = new object();
        ViewSnapshot m_ViewSnapshot;

        public void Get(out ViewSnapshot snap)
        {
            lock (m_Lock)
            {
                snap = m_ViewSnapshot;
            }
        }
        public void Set(ref ViewSnapshot snap)
        {
            lock (m_Lock)
            {
                m_ViewSnapshot = snap;
            }
        }
    }
}

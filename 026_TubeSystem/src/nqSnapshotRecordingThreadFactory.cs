/*
 * Provides one shared factory for snapshot recording threads, which get that name and keep the
 * base factory's normal priority and background setting.
 */
namespace TubeSystem
{
    public sealed class nqSnapshotRecordingThreadFactory : nqThreadFactory
    {
        #region Construction etc.

        /// <summary>
        /// Private constructor; callers share the single Instance below.
        /// </summary>
        private nqSnapshotRecordingThreadFactory()
        {
            threadName = "Snapshot Recording thread";
        }

        #endregion

        #region Public Fields

        /// <summary>
        /// As the only instance, it holds the one sequence counter, so all snapshot recording
        /// threads share a single numbering.
        /// </summary>
        public static readonly nqThreadFactory Instance = new nqSnapshotRecordingThreadFactory();

        #endregion
    }
}

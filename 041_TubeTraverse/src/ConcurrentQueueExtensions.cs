using System.Collections.Concurrent;

namespace TubeTraverse
{
    public static class ConcurrentQueueExtensions
    {
        /// <summary>
        /// Takes every item out of the queue (ConcurrentQueue has no Clear on .NET Framework).
        /// </summary>
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            while (queue.TryDequeue(out _))
            {
            }
        }
    }
}

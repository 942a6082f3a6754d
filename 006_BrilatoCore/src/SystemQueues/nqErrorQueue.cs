using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace Brilato.Core.SystemQueues
{
    /// <summary>
    /// Error queue is compiled by LPS every LPS cycle, and then read after LPS has completed.
    /// </summary>
    public class nqErrorQueue : nqRingBufferWithPriority<nqErrorEntry, long>
    {
        #region Members

        /// <summary>
        /// Given in scan lines; entries older than this distance behind the camera are dropped.
        /// </summary>
        readonly int mMaxDistance = int.MaxValue;
        #endregion

        #region Construction
        public nqErrorQueue(int aMaxDistance, int aMaxQueueSize)
            : base(aMaxQueueSize)
        {
            mMaxDistance = aMaxDistance;
        }
        #endregion
        protected internal override void OnBeforeDequeue(long position)
        {
            // Sets the position of the leaving slot to zero so that a reused slot holds no old
            // position.
            Queue[position].value = 0;
        }
        public void EnsureMaxDistance(long aCurrentCameraPosition)
        {
            lock (_mSynObj)
            {
                // The camera is always ahead of the TDLS defect detection by the difference of start of scan.
                aCurrentCameraPosition += GD.Settings.CameraStripeHeight_lines;
                // define how to test the distance
                long currPosMinusMax = aCurrentCameraPosition - mMaxDistance;

                // For unbuffered waste signals, apply another repeat height so that
                // signals that are enqueued during procedures do not accumulate.
                currPosMinusMax += (4 * GD.Settings.CameraRepeatHeightCorrected_lines);

                // The queue is sorted by position, so dequeuing from the top stops at the first
                // entry that is new enough.
                while ((Count() > 0) && Queue[TopPosition].value <= currPosMinusMax)
                {
                    LockFreeDequeue();
                }
            }
        }
    }


    /// <summary>
    /// A ring-buffer that can have entries added in order defined by the sorting.
    /// Overflow items (items pushed off the front of the ring buffer) are lost.
    /// </summary>
    public class nqRingBufferWithPriority<T, E> : nqRingBuffer<T>
        where T : struct, IEquatableWithTolerance<T, E>
    {
        #region Properties
        public bool InWaste { get; protected set; }
        #endregion
        #region Construction

        public nqRingBufferWithPriority(int aMaxQueueSize)
            : base(aMaxQueueSize)
        {
        }
        #endregion
        #region Methods
        /// <summary>
        /// Enqueues the specified error entity in ordered position on the defined queue
        /// based on its position parameter. 
        /// If there is already a defect within tolerance of the defect being inserted, it
        /// doesn't insert.
        /// </summary>
        /// <param name="item">Defect being inserted</param>
        /// <returns>true when inserted</returns>
        public bool OrderedInsertWithTolerance(ref T item, E epsilon)
        {
            lock (_mSynObj)
            {
                // A non-negative result means an exact match already exists, so nothing is
                // inserted; a negative result is the bitwise complement of the insertion index.
                long i = BinarySearch(item, System.Collections.Generic.Comparer<T>.Default);
                if (i >= 0)
                {
                    return false;
                }
                i = ~i;
                long back = Count() - 1;
                // The neighbour at the insertion index is only checked when i is a valid index,
                // so the last entry is compared as well.
                if (i <= back)
                {
                    if (this[i].EqualsWithTolerance(item, epsilon))
                    {
                        log.Info("Did not enqueue signal '{0}' because calculated index {1} was out of range {2}", item, i, back);
                        return false;
                    }
                }
                if (i > 0)
                {
                    // Also compares against the predecessor, so an item within epsilon of either
                    // neighbour is skipped.
                    if (this[i - 1].EqualsWithTolerance(item, epsilon))
                    {
                        log.Info("Did not enqueue signal '{0}' because it is already captured by precedessors tolerance '{1}'", item, this[i - 1]);
                        return false;
                    }
                }
                Insert(i, ref item);
                return true;
            }
        }

        /// <summary>
        /// Removes the specified indicies
        /// </summary>
        public virtual void RemoveIndicies(List<int> indicies)
        {
            lock (_mSynObj)
            {
                long i = 0;
                long back = Count() - 1;
                long prev = 0;
                long newi = 0;
                // Sorts the indices so they can be consumed in order from the front; the caller's
                // list is emptied in the process.
                indicies.Sort();
                for (long cur = i; cur <= back; cur++)
                {
                    if (indicies.Count() > 0 && cur == indicies[0])
                    {
                        indicies.RemoveAt(0);
                        // A removed slot is cleared, and the items after it are moved down to
                        // close the gap.
                        this[cur] = new T();
                        // decrement defects in queue
                        System.Threading.Interlocked.Decrement(ref InQueue);
                        // increment prev by 1
                        prev++;
                    }
                    else
                    {
                        if (prev != newi)
                        {
                            // (re)set current item
                            this[newi] = this[prev];
                            // reset last item
                            this[prev] = new T();
                        }
                        // increment indexes by 1
                        prev++;
                        newi++;
                    }
                }
                // remove the defects by decrementing last position
                LastPosition = DecIndex(LastPosition, prev - newi);
            }
        }
        protected System.Collections.Generic.List<int> GetRemovableIndicies(Func<T, bool> condition)
        {
            lock (_mSynObj)
            {
                List<int> removableEntries = new List<int>();
                // Indices count from 0 in the order the entries are enumerated, which matches
                // this[] in RemoveIndicies.
                int i = -1;
                foreach (var entry in this)
                {
                    ++i;
                    if (condition(entry))
                    {
                        removableEntries.Add(i);
                    }
                }
                return removableEntries;
            }
        }
        /// <summary>
        /// Removes all entries in the queue with the specified filter function. 
        /// Filter function is a predicate to test each element of the error queue
        /// for a condition. 
        /// </summary>
        public virtual void RemoveEntries(Func<T, bool> condition)
        {
            lock (_mSynObj)
            {
                // Both helpers take the same lock again; C# locks are re-entrant, so this does not
                // deadlock.
                List<int> removedItemIndicies = GetRemovableIndicies(condition);
                RemoveIndicies(removedItemIndicies);
                if (removedItemIndicies.Count > 0)
                {
                    log.Info("Removed {0} signals from queue.", removedItemIndicies.Count);
                }

            }
        }
        #endregion
        private static Logger log = LogManager.GetCurrentClassLogger();
    }
}

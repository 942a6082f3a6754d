using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Brilato.Core.SystemQueues
{
    /// <summary>
    /// Fixed-size ring buffer. Index 0 of the indexer is the top (oldest) entry; a free slot holds
    /// default(T). Inserting into a full buffer drops the top entry.
    /// </summary>
    public class nqRingBuffer<T> : IEnumerable<T>
        where T : struct
    {
        protected readonly object _mSynObj = new object();

        /// <summary>Number of entries in the buffer.</summary>
        protected long InQueue;

        public nqRingBuffer(int aMaxQueueSize)
        {
            MaxQueueSize = aMaxQueueSize;
            Queue = new T[aMaxQueueSize];
        }

        public int MaxQueueSize { get; }

        /// <summary>The slots; TopPosition indexes the top entry.</summary>
        protected T[] Queue { get; }

        public long TopPosition { get; protected set; }

        /// <summary>Slot after the last entry.</summary>
        protected long LastPosition { get; set; }

        public long Count() => Interlocked.Read(ref InQueue);

        public bool IsEmpty() => Count() == 0;

        protected long IncIndex(long index, long by = 1) => (index + by) % Queue.Length;

        protected long DecIndex(long index, long by = 1) => ((index - by) % Queue.Length + Queue.Length) % Queue.Length;

        /// <summary>Entry at the given distance from the top.</summary>
        public T this[long index]
        {
            get { return Queue[IncIndex(TopPosition, index)]; }
            set { Queue[IncIndex(TopPosition, index)] = value; }
        }

        /// <summary>Marks the buffer empty without touching the slots.</summary>
        protected void SetEmpty()
        {
            lock (_mSynObj)
            {
                Interlocked.Exchange(ref InQueue, 0);
                LastPosition = TopPosition;
            }
        }

        public virtual void Clear()
        {
            lock (_mSynObj)
            {
                for (int i = 0; i < Queue.Length; i++)
                {
                    Queue[i] = default(T);
                }
                TopPosition = LastPosition = 0;
                Interlocked.Exchange(ref InQueue, 0);
            }
        }

        public T Dequeue()
        {
            lock (_mSynObj)
            {
                return LockFreeDequeue();
            }
        }

        /// <summary>Dequeue for callers that already hold the lock.</summary>
        protected T LockFreeDequeue()
        {
            if (IsEmpty())
            {
                return default(T);
            }
            T item = Queue[TopPosition];
            OnBeforeDequeue(TopPosition);
            TopPosition = IncIndex(TopPosition);
            Interlocked.Decrement(ref InQueue);
            return item;
        }

        /// <summary>Called with the slot of the top entry before it leaves the buffer.</summary>
        protected internal virtual void OnBeforeDequeue(long position)
        {
        }

        /// <summary>Inserts at the given distance from the top, moving the later entries back.</summary>
        protected void Insert(long index, ref T item)
        {
            lock (_mSynObj)
            {
                if (Count() >= Queue.Length)
                {
                    LockFreeDequeue();
                    index--;
                }
                if (index < 0)
                {
                    return;
                }
                for (long i = Count(); i > index; i--)
                {
                    this[i] = this[i - 1];
                }
                this[index] = item;
                LastPosition = IncIndex(LastPosition);
                Interlocked.Increment(ref InQueue);
            }
        }

        /// <summary>Inserts behind all entries that do not sort after the item.</summary>
        public void OrderedInsert(ref T item)
        {
            lock (_mSynObj)
            {
                Comparer<T> comparer = Comparer<T>.Default;
                long i = Count();
                while (i > 0 && comparer.Compare(this[i - 1], item) > 0)
                {
                    i--;
                }
                Insert(i, ref item);
            }
        }

        /// <summary>Index of an equal entry, or the bitwise complement of the insertion index.</summary>
        protected long BinarySearch(T item, IComparer<T> comparer)
        {
            long lo = 0, hi = Count() - 1;
            while (lo <= hi)
            {
                long mid = lo + (hi - lo) / 2;
                int c = comparer.Compare(this[mid], item);
                if (c == 0)
                {
                    return mid;
                }
                if (c < 0)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return ~lo;
        }

        public IEnumerator<T> GetEnumerator()
        {
            T[] items;
            lock (_mSynObj)
            {
                items = new T[Count()];
                for (long i = 0; i < items.Length; i++)
                {
                    items[i] = this[i];
                }
            }
            return ((IEnumerable<T>)items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

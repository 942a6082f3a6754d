using System;
using TubeSystem.Objects;

namespace RemotableObjects
{
    public class Cache
    {
        public static IObserver Observer;

        private Cache()
        {
        }

        /// <summary>
        /// Replaces any earlier observer; only one is held at a time, and it must be attached
        /// before MessageString is set.
        /// </summary>
        public static void Attach(IObserver observer)
        {
            Observer = observer;
        }

        private static DefectsData myInstance;

        /// <summary>
        /// Creates the DefectsData on the first call and returns that same object on every later
        /// call.
        /// </summary>
        public static DefectsData GetInstance()
        {
            if (myInstance == null)
            {
                myInstance = new DefectsData();
            }
            return myInstance;
        }

        public string MessageString
        {
            // Write-only; the value is passed straight to the attached observer and not stored.
            set { Observer.Notify(value); }
        }
    }
}

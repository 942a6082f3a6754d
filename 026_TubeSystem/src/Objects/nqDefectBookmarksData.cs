/*
 * Collects bookmark positions for a defects data parent: two plain position lists, and a list of
 * Off/On ranges whose last entry may be left open with On at double.MaxValue. Each collection has
 * its own lock object, and Clear takes the three locks one after another rather than nested. Only
 * the Off/On range list goes through the binary read and write; the two position lists are not
 * persisted here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;
using AuxiliaryFunctions.Extensions;

using TubeStorage.Binary;
using System.Windows.Forms;
using TubeContracts.Rollmap;

namespace TubeSystem.Objects
{
    public class nqDefectBookmarksData : IBinaryAccess, TubeContracts.Rollmap.IDefectBookmarksData
    {
        public readonly DefectsData Parent;

        // Positions
        public readonly List<double> RedCollection;
        public readonly List<double> BlueCollection;
        public nqListOffOn InspectionOffOnCollection;

        /// <summary>
        /// Stays -1, which is what both binary methods return and what StorageSize reports,
        /// matching IsFixedSize being false.
        /// </summary>
        private int _fixedStorageSize;

        private object m_DefectBookmarksLock;
        private object m_ReferenceBookmarksLock;
        /// <summary>
        /// Public so code reading InspectionOffOnCollection can take the same lock that the add,
        /// clear and truncate methods use.
        /// </summary>
        public object OffOnBookmarksLock;

        public nqDefectBookmarksData(DefectsData aParent)
        {
            this.RedCollection = new List<double>(20000);
            this.BlueCollection = new List<double>(200);
            this.InspectionOffOnCollection = new nqListOffOn(200, 0);
            // A new instance starts with one open range from 0, the same single entry that Clear
            // keeps when the last range is still open.
            this.InspectionOffOnCollection.Add(new nqOffOn() { Off = 0, On = double.MaxValue });

            this._fixedStorageSize = -1;

            this.m_DefectBookmarksLock = new object();
            this.m_ReferenceBookmarksLock = new object();
            this.OffOnBookmarksLock = new object();

            this.m_ReverseDirection = false;

            this.Parent = aParent;
        }


        #region Position collection access

        public void AddNewReferenceBookmark(double referenceBookmarkPosition)
        {
            lock (this.m_ReferenceBookmarksLock)
            {
                BlueCollection.Add(referenceBookmarkPosition);
            }
        }

        /// <summary>
        /// With last entry {Off 50, On 120}, an off at 150 appends {Off 150, On double.MaxValue},
        /// while an off at 100 rewrites On to 99. An open last entry can never lie behind, so an
        /// off at 200 on {Off 0, On double.MaxValue} closes it to On 199.
        /// </summary>
        public void AddNewInspectionOffEntry(double offBookmarkPosition)
        {
            lock (this.OffOnBookmarksLock)
            {
                if (InspectionOffOnCollection.Count > 0)
                {
                    // Prevent missing defect(s) at the start of a trial:
                    // 4m option sets off bookmark again at the same position the older trial had ended.
                    nqOffOn currentOffOn = InspectionOffOnCollection[InspectionOffOnCollection.Count - 1];

                    // When new off lies behind old on -> add a new table entry
                    if (offBookmarkPosition > currentOffOn.On)
                        InspectionOffOnCollection.Add(new nqOffOn() { Off = offBookmarkPosition, On = double.MaxValue });
                    else
                        currentOffOn.On = offBookmarkPosition - 1.0;
                }
                else
                {
                    InspectionOffOnCollection.Add(new nqOffOn() { Off = offBookmarkPosition, On = double.MaxValue });
                }
            }
        }

        public void AddNewInspectionOnEntry(double onBookmarkPosition)
        {
            // This runs under OffOnBookmarksLock, like the off entry. It closes the latest
            // range and overwrites its On value.
            lock (this.OffOnBookmarksLock)
            {
                if (InspectionOffOnCollection.Count > 0)
                {
                    InspectionOffOnCollection[InspectionOffOnCollection.Count - 1].On = onBookmarkPosition;
                }
            }
        }

        public void Clear()
        {
            lock (this.m_DefectBookmarksLock)
            {
                this.RedCollection.Clear();
            }

            lock (this.m_ReferenceBookmarksLock)
            {
                this.BlueCollection.Clear();
            }

            // Afterwards the range list is either empty or holds only {Off 0, On double.MaxValue}.
            // It keeps that entry only when the list was non-empty and its last range was still
            // open.
            lock (this.OffOnBookmarksLock)
            {
                // Make shure to inspect at least a little
                bool isInfinite = true;

                if (InspectionOffOnCollection.Count == 0)
                {
                    isInfinite = false;
                }
                else if (InspectionOffOnCollection[InspectionOffOnCollection.Count - 1].On != double.MaxValue)
                {
                    isInfinite = false;
                }

                this.InspectionOffOnCollection.Clear();

                if (isInfinite)
                {
                    this.InspectionOffOnCollection.Add(new nqOffOn() { Off = 0, On = double.MaxValue });
                }
            }
        }

        /// <summary>
        /// Drops every reference position at or past repeat and every range starting there, then
        /// reopens the new last range if it ended at or past repeat. With repeat 500, ranges
        /// {100,200}, {400,600}, {700,open} become {100,200}, {400,open}.
        /// </summary>
        public void TruncateToRepeat(int repeat)
        {
            lock (this.m_ReferenceBookmarksLock)
            {
                this.BlueCollection.RemoveAll(x => x >= repeat);
            }

            lock (this.OffOnBookmarksLock)
            {
                this.InspectionOffOnCollection.RemoveAll(x => x.Off >= repeat);

                var item = this.InspectionOffOnCollection.LastOrDefault();

                if ((item != null) && (item.On >= repeat))
                {
                    item.On = double.MaxValue;
                }
            }
        }

        #endregion

        #region Binary serializable implementation

        /// <summary>
        /// Replaces the range list reference with whatever io reads; the other two lists are left
        /// as they are.
        /// </summary>
        int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            InspectionOffOnCollection = io.BinaryRead(reader);

            return this._fixedStorageSize;
        }

        int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            io.BinaryWrite(writer, this.InspectionOffOnCollection);

            return this._fixedStorageSize;
        }

        short IBinaryBase.Version { get { return 0; } set { } }
        bool IBinaryBase.IsFixedSize { get { return false; } }
        int IBinaryBase.StorageSize { get { return this._fixedStorageSize; } }

        #endregion

        bool m_ReverseDirection;
        public bool ReverseDirection
        {
            get { return m_ReverseDirection; }
            // The setter only stores the new value; nothing else changes with the direction.
            set
            {
                if (value != m_ReverseDirection)
                {
                    m_ReverseDirection = value;
                }
            }
        }

    }
}

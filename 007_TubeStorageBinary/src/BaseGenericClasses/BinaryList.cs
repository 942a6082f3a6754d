using System;
using System.Collections.Generic;
using System.IO;

namespace TubeStorage.Binary.BaseGenericClasses
{
    /// <summary>
    /// A list of binary records stored as its count, the version of its records and the records.
    /// RemoteUpdateBit is the bit this list sets in the update masks of its owner.
    /// </summary>
    [Serializable]
    public abstract class BinaryList<T> : List<T>, IBinaryAccess where T : IBinaryAccess, new()
    {
        protected BinaryList() { }

        protected BinaryList(int capacity) : base(capacity) { }

        protected BinaryList(int capacity, int remoteUpdateBit) : base(capacity)
        {
            RemoteUpdateBit = remoteUpdateBit;
        }

        public int RemoteUpdateBit { get; }

        public abstract Type FullType { get; }

        /// <summary>Mirrors the entries for a roll read in the other direction.</summary>
        public abstract void InvertEntries(double maximum, int lanes);

        public virtual int BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            var start = reader.BaseStream.Position;
            Clear();
            var count = reader.ReadInt32();
            var itemVersion = reader.ReadInt16();
            for (int i = 0; i < count; i++)
            {
                var item = new T();
                item.BinaryRead(io, reader, itemVersion);
                Add(item);
            }
            return (int)(reader.BaseStream.Position - start);
        }

        public virtual int BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            var start = writer.BaseStream.Position;
            writer.Write(Count);
            writer.Write(new T().Version);
            foreach (var item in this)
                item.BinaryWrite(io, writer);
            return (int)(writer.BaseStream.Position - start);
        }

        public short Version { get => 0; set { } }

        public bool IsFixedSize => false;

        public int StorageSize => -1;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using TubeStorage.Binary;

namespace TubeSystem.Objects.Bookmarks
{
    /// <summary>
    /// The kinds of bookmark the roll map shows; the numbers are stored in the roll files.
    /// </summary>
    public enum CustomizableBookmarkType
    {
        Flag = 0,
        CameraError = 1,
        MissedRepeat = 2,
        StripeEvent = 3,
    }

    /// <summary>
    /// A bookmark set on a repeat of the roll.
    /// </summary>
    public interface ICustomizableBookmark
    {
        CustomizableBookmarkType Type { get; }
        int RepeatNumber { get; }
        DateTime CreationDate { get; }
        void BinaryRead(BinaryReader reader);
        void BinaryWrite(BinaryWriter writer);
    }

    /// <summary>
    /// A bookmark with its common record: version, repeat number and creation time. Derived
    /// bookmarks append their own sized record.
    /// </summary>
    public class BookmarkCustom : ICustomizableBookmark
    {
        public BookmarkCustom(CustomizableBookmarkType type, int repeatNumber)
        {
            Type = type;
            RepeatNumber = repeatNumber;
            CreationDate = DateTime.Now;
        }

        public CustomizableBookmarkType Type { get; }

        public int RepeatNumber { get; private set; }

        public DateTime CreationDate { get; private set; }

        /// <summary>The record version: set when read, the current version when written.</summary>
        public short Version { get; private set; } = 1;

        protected static Pen s_DefaultPen => (Pen)(s_Pen ??= CreateDefaultPen());
        private static object s_Pen; // not typed Pen: bookmarks load where WPF doesn't

        private static Pen CreateDefaultPen()
        {
            var pen = new Pen(Brushes.Orange, 2);
            pen.Freeze();
            return pen;
        }

        public virtual Pen Pen => s_DefaultPen;

        public virtual void BinaryRead(BinaryReader reader)
        {
            Version = reader.ReadInt16();
            RepeatNumber = reader.ReadInt32();
            CreationDate = DateTime.FromBinary(reader.ReadInt64());
        }

        public virtual void BinaryWrite(BinaryWriter writer)
        {
            writer.Write((short)1);
            writer.Write(RepeatNumber);
            writer.Write(CreationDate.ToBinary());
        }

        public override string ToString() => $"{Type} at Repeat {RepeatNumber}";
    }

    public static class CustomizableBookmarkFactory
    {
        public static ICustomizableBookmark Create(CustomizableBookmarkType type, int repeatNumber)
        {
            switch (type)
            {
                case CustomizableBookmarkType.Flag: return CreateFlag(repeatNumber);
                case CustomizableBookmarkType.CameraError: return CreateCameraError(repeatNumber);
                case CustomizableBookmarkType.StripeEvent: return new BookmarkStripeEvent(repeatNumber);
                default: return new BookmarkCustom(type, repeatNumber);
            }
        }

        // apart, so that only these bookmarks load the WPF pen they override
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ICustomizableBookmark CreateFlag(int repeatNumber) => new BookmarkColoredFlag(repeatNumber);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ICustomizableBookmark CreateCameraError(int repeatNumber) => new BookmarkCameraError(repeatNumber);
    }

    /// <summary>
    /// The bookmarks of a roll, kept in repeat order. Stored as the count and, per bookmark, its
    /// type followed by its record.
    /// </summary>
    public class CustomizableBookmarkList : IBinaryAccess
    {
        private readonly List<ICustomizableBookmark> m_Bookmarks = new List<ICustomizableBookmark>();

        public int Count { get { lock (m_Bookmarks) return m_Bookmarks.Count; } }

        public void Add(ICustomizableBookmark bookmark)
        {
            lock (m_Bookmarks)
            {
                var index = m_Bookmarks.FindLastIndex(b => b.RepeatNumber <= bookmark.RepeatNumber);
                m_Bookmarks.Insert(index + 1, bookmark);
            }
        }

        /// <summary>Removes the bookmarks of that type on that repeat.</summary>
        public void Remove(int repeatNumber, CustomizableBookmarkType type)
        {
            lock (m_Bookmarks)
                m_Bookmarks.RemoveAll(b => b.RepeatNumber == repeatNumber && b.Type == type);
        }

        /// <summary>The bookmarks from the first to the last repeat, both included.</summary>
        public ICustomizableBookmark[] GetRepeatRange(int firstRepeat, int lastRepeat)
        {
            lock (m_Bookmarks)
                return m_Bookmarks.Where(b => b.RepeatNumber >= firstRepeat && b.RepeatNumber <= lastRepeat).ToArray();
        }

        public void Clear()
        {
            lock (m_Bookmarks)
                m_Bookmarks.Clear();
        }

        public int BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            var start = reader.BaseStream.Position;
            var count = reader.ReadInt32();
            var read = new List<ICustomizableBookmark>(count);
            for (int i = 0; i < count; i++)
            {
                var bookmark = CustomizableBookmarkFactory.Create((CustomizableBookmarkType)reader.ReadInt32(), 0);
                bookmark.BinaryRead(reader);
                read.Add(bookmark);
            }
            lock (m_Bookmarks)
            {
                m_Bookmarks.Clear();
                m_Bookmarks.AddRange(read);
            }
            return (int)(reader.BaseStream.Position - start);
        }

        public int BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            var start = writer.BaseStream.Position;
            ICustomizableBookmark[] bookmarks;
            lock (m_Bookmarks)
                bookmarks = m_Bookmarks.ToArray();
            writer.Write(bookmarks.Length);
            foreach (var bookmark in bookmarks)
            {
                writer.Write((int)bookmark.Type);
                bookmark.BinaryWrite(writer);
            }
            return (int)(writer.BaseStream.Position - start);
        }

        public short Version { get => 0; set { } }

        public bool IsFixedSize => false;

        public int StorageSize => -1;
    }
}

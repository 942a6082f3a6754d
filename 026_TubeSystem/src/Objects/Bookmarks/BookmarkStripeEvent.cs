using System;
using System.IO;
using TubeContracts.Hardware;

namespace TubeSystem.Objects.Bookmarks
{
    /// <summary>
    /// A camera event (stop, start, pause, resume) on a repeat, with the stripe info that brought
    /// it. Its record in the file is the common bookmark record (the event data is not stored);
    /// it holds a BookmarkCustom rather than deriving from it, so it loads where WPF doesn't.
    /// </summary>
    public class BookmarkStripeEvent : ICustomizableBookmark
    {
        private readonly BookmarkCustom m_Bookmark;

        public BookmarkStripeEvent(int repeatNumber)
        {
            m_Bookmark = new BookmarkCustom(CustomizableBookmarkType.StripeEvent, repeatNumber);
        }

        public StripeInfo EventData { get; set; }

        public CustomizableBookmarkType Type => m_Bookmark.Type;

        public int RepeatNumber => m_Bookmark.RepeatNumber;

        public DateTime CreationDate => m_Bookmark.CreationDate;

        public void BinaryRead(BinaryReader reader) => m_Bookmark.BinaryRead(reader);

        public void BinaryWrite(BinaryWriter writer) => m_Bookmark.BinaryWrite(writer);

        public override string ToString() => m_Bookmark + (EventData == null ? string.Empty : $": {EventData.InfoType} {EventData.Data}");
    }
}

/*
 * Declares adding, listing per repeat index and removing customizable bookmarks, the contract that
 * BookmarksService fulfils.
 */
using TubeSystem.Objects.Bookmarks;

namespace TubeRecorder
{
    public interface IBookmarksService
    {
        void AddBookmark(ICustomizableBookmark bookmark);
        ICustomizableBookmark[] GetBookmarks(int repeatIndex);
        void RemoveBookmark(ICustomizableBookmark bookmark);
    }
}

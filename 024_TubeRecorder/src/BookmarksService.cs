/*
 * Forwards bookmark additions, lookups by repeat index and removals to the defect file service.
 * The constructor registers the instance. Initialize must then run before any bookmark call, since
 * it fetches the defect file service that all three calls use.
 */
using JalbeNix.ServiceRegistry;
using TubeSystem.Objects.Bookmarks;

namespace TubeRecorder
{
    public class BookmarksService : IBookmarksService, IInitializableService
    {
        public BookmarksService()
        {
            ServiceExtensions.Register(this);
        }

        public bool Initialized => m_DefectFileService != null;
        public ServiceType ServiceType => ServiceType.Bookmarks;

        #region IBookmarksService
        public void AddBookmark(ICustomizableBookmark bookmark)
        {
            m_DefectFileService.AddBookmark(bookmark);
        }

        public ICustomizableBookmark[] GetBookmarks(int repeatIndex)
        {
            return m_DefectFileService.GetBookmarks(repeatIndex);
        }

        public void RemoveBookmark(ICustomizableBookmark bookmark)
        {
            m_DefectFileService.RemoveBookmark(bookmark);
        }
        #endregion

        #region IInitializableService
        public void Initialize()
        {
            // The as cast yields null for a registered service of another type, which leaves
            // Initialized false.
            m_DefectFileService = ServiceExtensions.Services[ServiceType.DefectFile] as DefectFileService;
        }
        #endregion

        #region Fields
        DefectFileService m_DefectFileService;
        #endregion
    }
}

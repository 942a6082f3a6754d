/*
 * Provides the bookmarks service over a DefectsData store and registers itself with the service
 * registry when constructed. Bookmarks are added to, read by repeat from and removed from that
 * store's CustomBookmarks collection.
 */
using System.Collections.Generic;
using TubeSystem.Objects.Bookmarks;
using TubeSystem.Objects;
using TubeRecorder;
using JalbeNix.ServiceRegistry;

namespace JalbeNix.QLink.Services
{
    public class QLinkBookMarksService : IBookmarksService, IInitializableService, IService
    {
        private DefectsData m_DefectsData;

        public QLinkBookMarksService (DefectsData defectsData)
        {
            m_DefectsData = defectsData;
            ((IService)this).Register();
        }
        public ServiceType ServiceType
        {
            get { return ServiceType.Bookmarks; }
        }
        public bool Initialized
        {
            // Casting to object compares references, bypassing any == operator DefectsData might
            // define.
            get { return (object)m_DefectsData != null; }
        }
        public void AddBookmark(ICustomizableBookmark bookmark)
        {
            m_DefectsData.CustomBookmarks.Add(bookmark);
        }

        public ICustomizableBookmark[] GetBookmarks(int repeatIndex)
        {
            // Passing the same index as start and end limits the result to a single repeat.
            return m_DefectsData.CustomBookmarks.GetRepeatRange(repeatIndex, repeatIndex);
        }

        public void Initialize()
        {
            if (!Initialized)
            {
                 m_DefectsData = new DefectsData();
            }
        }
        public void RemoveBookmark(ICustomizableBookmark bookmark)
        {
            // The bookmark is identified by repeat number and type, not by the instance passed in.
            m_DefectsData.CustomBookmarks.Remove(bookmark.RepeatNumber, bookmark.Type);
        }
    }
}

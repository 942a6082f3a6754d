namespace TubeContracts.Rollmap
{
    /// <summary>
    /// The reference and inspection on/off bookmarks of a roll map.
    /// </summary>
    public interface IDefectBookmarksData
    {
        void AddNewReferenceBookmark(double referenceBookmarkPosition);
        void AddNewInspectionOffEntry(double offBookmarkPosition);
        void AddNewInspectionOnEntry(double onBookmarkPosition);
        void Clear();
    }
}

/*
 * Read-only article identifier string carried with article storage event data.
 */
namespace JalbeNix.ServiceRegistry
{
    public interface IArticleStorageEventArgs
    {
        string ArticleID { get; }
    }
}

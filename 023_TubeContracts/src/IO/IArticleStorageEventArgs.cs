/*
 * Exposes only the ArticleID string of an article storage event.
 */
namespace TubeContracts.IO;

public interface IArticleStorageEventArgs
{
    string ArticleID { get; }
}

/*
 * Wait screen contract: close it, report progress text, or show an attention message.
 */
namespace TubeContracts.Infrastructure;

public interface IWaitScreen
{
    void Close();

    void ReportProgress(string message);

    void ShowAttentionMessage(string message);
}

using TubeContracts.Enums;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// A place roll tickets are read from: a press, an editor, a rewinder or a folder.
    /// </summary>
    public interface IRollTicketSourceInfo
    {
        string Name { get; }
        SourceKind SourceKind { get; }
        bool IsPress { get; }
        bool IsLocalPress { get; }
        string UNCPath { get; }

        /// <summary>
        /// UNCPath with the host name resolved to its IP address.
        /// </summary>
        string UNCIPPath { get; }
    }
}

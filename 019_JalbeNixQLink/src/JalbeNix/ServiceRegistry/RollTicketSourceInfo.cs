/*
 * Describes one roll-ticket source: its name, kind, whether it is a local press, and a UNC path.
 * Setting the path starts a background task that builds a NetworkNode from it. UNCIPPath waits on
 * that task and returns the node's IP-form path, or the raw path if no task was ever started.
 */
using JalbeNix.PropertyManagement;
using JalbeNix.PropertyManagement.Design;
using System.Threading.Tasks;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeSystem.Objects;

namespace JalbeNix.ServiceRegistry
{
    public class RollTicketSourceInfo : IRollTicketSourceInfo
    {
        public string Name { get; private set; }
        public SourceKind SourceKind { get; private set; }
        public bool IsPress => SourceKind == SourceKind.ConnectedPress;
        public bool IsLocalPress { get; private set; }
        private NetworkNode m_NetworkNode;
        private Task<NetworkNode> m_NodeTask;

        public string UNCPath
        {
            get { return m_Path; }
            set
            {
                if (m_Path != value)
                {
                    m_Path = value;
                    // A lookup starts only when the value actually changes. Assigning the current
                    // path again, including the initial empty string, starts nothing.
                    m_NodeTask = Task.Run(() => m_NetworkNode = new NetworkNode(value));
                }
            }
        }

        public string UNCIPPath
        {
            get
            {
                // The field is read once, so a setter replacing the task during this call cannot
                // change which task is checked and awaited.
                var nodeTask = m_NodeTask;
                if (nodeTask == null)
                    return m_Path;

                // This blocks the caller until the node is built. An exception thrown while
                // constructing the node is rethrown here.
                return nodeTask.GetAwaiter().GetResult().UNCIPPath;
            }
        }

        private string m_Path = string.Empty;

        public RollTicketSourceInfo()
        {

        }

        public RollTicketSourceInfo(string name, string path, SourceKind kind, bool localPress)
        {
            UNCPath = path;
            Name = name;
            SourceKind = kind;
            IsLocalPress = localPress;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}

using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeSystem.Objects;

namespace TubeSystem.Workflow
{
    /// <summary>
    ///Contains settings for a source to watch which will provide RollTickets
    /// </summary>
    public class RollTicketSourceInfo : IRollTicketSourceInfo
    {

        public string Name { get; private set; }
        private string m_Path = string.Empty;
        private NetworkNode m_NetworkNode = null;
        private Task<NetworkNode> m_NodeTask;
        public SourceKind SourceKind { get; private set; }
        public bool IsPress => SourceKind == SourceKind.Press;
        public bool IsLocalPress { get; private set; }

        public string UNCPath
        {
            get => m_Path;
            set
            {
                if (this.m_Path == value)
                    return;

                this.m_Path = value;

                // The network node is built on a worker thread; until it exists, UNCIPPath blocks.
                m_NodeTask = Task.Run(() => m_NetworkNode = new NetworkNode(value));
            }
        }

        public string UNCIPPath
        {
            get
            {
                // This waits until the node of the last path exists, and throws what building it threw;
                // if no path was ever set (for example, after the empty constructor) no node is built
                // and an empty string is returned.
                var nodeTask = m_NodeTask;
                if (nodeTask == null)
                    return string.Empty;

                return nodeTask.GetAwaiter().GetResult().UNCIPPath;
            }
        }
        /// <summary>
        /// Empty ctor used for serialization
        /// </summary>
        public RollTicketSourceInfo() { }

        public RollTicketSourceInfo(string name, string path, SourceKind kind, bool localPress)
        {
            this.UNCPath = path;
            this.Name = name;
            this.SourceKind = kind;
            this.IsLocalPress = localPress;
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Service that handling all registerted roll ticket sources
    /// </summary>
    public class RollTicketSourceInfoService : IRollTicketSourceInfoService
    {
        #region private

        private List<IRollTicketSourceInfo> m_Infos = new List<IRollTicketSourceInfo>();

        private readonly Dispatcher m_Dispatcher = Dispatcher.CurrentDispatcher;

        #endregion private

        #region public

        public ServiceType ServiceType => ServiceType.RollTicketSourceInfo;

        public event Action<IRollTicketSourceInfo> Added = delegate { };

        public event Action<IRollTicketSourceInfo, IRollTicketSourceInfo> Edited = delegate { };

        public event Action<IRollTicketSourceInfo> Removed = delegate { };

        public RollTicketSourceInfoService()
        {
            this.Register();
        }

        public bool HasLocalPress { get; private set; }

        public IRollTicketSourceInfo[] GetAllSourceInfos()
        {
            return m_Infos.ToArray();
        }

        /// <summary>
        /// Adding new source
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public bool Add(IRollTicketSourceInfo info)
        {
            // The dispatcher is captured on the thread that created the service, so the check
            // passes on that thread and blocks calls from any other thread.
            if (!m_Dispatcher.CheckAccess())
            {
                logger.Warn("RollTicketSourceInfoService: Prevented adding a source from another thread.");
                return false;
            }

            try
            {
                if (CanAdd(info))
                {
                    m_Infos.Add(info);
                    // Subscribers are told about the new source before HasLocalPress is updated.
                    Added.Invoke(info);

                    // Only one local press is allowed; this flag is what CanAdd checks to turn
                    // away a second one.
                    if (info.IsLocalPress && info.SourceKind == SourceKind.Press)
                    {
                        this.HasLocalPress = true;
                    }

                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        #endregion public

        /// <summary>
        /// Checks whether the source info can be added
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public bool CanAdd(IRollTicketSourceInfo info)
        {
            return CanAdd(info.UNCPath, info.Name, info.SourceKind, info.IsLocalPress);
        }

        /// <summary>
        /// Checks whether a source with these settings can be added
        /// </summary>
        /// <param name="path"></param>
        /// <param name="name"></param>
        /// <param name="sourceKind"></param>
        /// <param name="isLocalPress"></param>
        /// <returns></returns>
        public bool CanAdd(string path, string name, SourceKind sourceKind, bool isLocalPress)
        {
            if (sourceKind == SourceKind.Press && isLocalPress && HasLocalPress)
            {
                return false;
            }

            // A duplicate is rejected if the path matches an existing source's UNC path or
            // resolved IP path, or if the name matches, all ignoring case. Reading UNCIPPath can
            // wait for each source's network node.
            return !m_Infos.Any(p => p.UNCPath.Equals(path, StringComparison.InvariantCultureIgnoreCase) || p.UNCIPPath.Equals(path, StringComparison.InvariantCultureIgnoreCase) || p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        }

        public bool Edit(IRollTicketSourceInfo oldInfo, IRollTicketSourceInfo newInfo)
        {
            // The check runs against the list without oldInfo, so keeping the same name or path is
            // allowed; on success newInfo takes oldInfo's place in m_Infos before Edited is raised.
            int index = m_Infos.IndexOf(oldInfo);
            bool hadLocalPress = this.HasLocalPress;
            if (index >= 0)
            {
                m_Infos.RemoveAt(index);
                if (oldInfo.IsLocalPress && oldInfo.SourceKind == SourceKind.Press)
                    this.HasLocalPress = false;
            }
            if (CanAdd(newInfo))
            {
                if (index >= 0)
                {
                    m_Infos.Insert(index, newInfo);
                    if (newInfo.IsLocalPress && newInfo.SourceKind == SourceKind.Press)
                        this.HasLocalPress = true;
                }
                this.Edited(oldInfo, newInfo);
                return true;
            }

            if (index >= 0)
                m_Infos.Insert(index, oldInfo);
            this.HasLocalPress = hadLocalPress;
            return false;
        }

        public void Remove(IRollTicketSourceInfo info)
        {
            if (!m_Infos.Contains(info))
                return;

            m_Infos.Remove(info);

            // Only removing the local press itself clears the flag.
            if (info.IsLocalPress && info.SourceKind == SourceKind.Press)
                HasLocalPress = false;

            this.Removed(info);
        }

        #region private

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion private

        /// <summary>
        /// Validates if source info contains all required settings 
        /// </summary>
        /// <param name="path"></param>
        /// <param name="name"></param>
        /// <param name="sourceKind"></param>
        /// <param name="isLocalPress"></param>
        /// <returns></returns>
        public bool Validate(string path, string name, SourceKind sourceKind, bool isLocalPress)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(path))
                return false;

            Uri uiPath;
            // The path must be absolute with at least one segment after the root; e.g.
            // "\\\\server\\share" gives the segments "/" and "share", which is 2 and passes.
            if (Uri.TryCreate(path, UriKind.Absolute, out uiPath) && uiPath.Segments.Length > 1)
            {
                var info = new DirectoryInfo(path);
                if (!info.Exists)
                    return false;
                // The duplicate check runs against the local form of the URI, not the text that
                // was passed in.
                path = uiPath.LocalPath;
                return CanAdd(path, name, sourceKind, isLocalPress);
            }
            return false;
        }
    }
}

/*
 * Keeps the in-memory list of roll ticket source definitions and guards it with uniqueness rules.
 * A source is rejected when its path matches the UNC or UNC IP path of an existing source, or its
 * name matches an existing name, both ignoring case. Only one local press may exist. Add, Edit and
 * Remove keep HasLocalPress in step with the list and raise the matching event. Add works only on
 * the thread that created the service, and Validate checks the name, path format and directory
 * existence before applying the same rules.
 */
using NLog;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;



namespace JalbeNix.QLink.Services
{
    public class RollTicketSourceInfoService : IQLinkRollTicketSourceService
    {
        /// <summary>
        /// Empty default handlers, so raising an event never needs a subscriber.
        /// </summary>
        public event Action<IRollTicketSourceInfo> Added = delegate { };
        public event Action<IRollTicketSourceInfo, IRollTicketSourceInfo> Edited = delegate { };
        public event Action<IRollTicketSourceInfo> Removed = delegate { };

        public ServiceType ServiceType => ServiceType.RollTicketSourceService;

        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// List order is kept, and Edit puts a replacement back at the old position.
        /// </summary>
        List<IRollTicketSourceInfo> m_Infos = new List<IRollTicketSourceInfo>();

        private readonly Dispatcher m_Dispatcher = Dispatcher.CurrentDispatcher;

        public RollTicketSourceInfoService()
        {
            // Lets the XML deserializer build RollTicketSourceInfo for the interface type; the
            // service then registers itself.
            CustomXmlDeserializer.AddTypeMapping<RollTicketSourceInfo>(typeof(IRollTicketSourceInfo));
            this.Register();

        }

        /// <summary>Indicates whether a local source already exists.</summary>
        public bool HasLocalPress { get; private set; }

        public IRollTicketSourceInfo[] GetAllSourceInfos()
        {
            // Returns a copy, so callers cannot change the list.
            return m_Infos.ToArray();
        }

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
                    // Handlers run before HasLocalPress is updated for this source.
                    Added?.Invoke(info);

                    if (info.IsLocalPress && info.SourceKind == SourceKind.Press)
                        this.HasLocalPress = true;
                    return true;
                }
                else
                    return false;
            }
            catch
            {
                // Any exception, including one from an Added handler, makes Add return false.
                return false;
            }
        }

        public bool CanAdd(IRollTicketSourceInfo info)
        {
            return CanAdd(info.UNCPath, info.Name, info.SourceKind, info.IsLocalPress);
        }

        public bool CanAdd(string path, string name, SourceKind sourceKind, bool isLocalPress)
        {
            // Only a local Press source is limited to one; other kinds skip this check.
            if (sourceKind == SourceKind.Press && (isLocalPress && this.HasLocalPress))
                return false;
            // Example: with a source named "Press1" already listed, a new source named "press1" is
            // rejected whatever its path.
            return !m_Infos.Any(p => p.UNCPath.Equals(path, StringComparison.InvariantCultureIgnoreCase)
                                  || p.UNCIPPath.Equals(path, StringComparison.InvariantCultureIgnoreCase)
                                  || p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        }

        public bool Edit(IRollTicketSourceInfo oldInfo, IRollTicketSourceInfo newInfo)
        {
            // The check runs against the list without oldInfo, so an edit that keeps the old name
            // or path is allowed; on success newInfo takes oldInfo's place in the list.
            int index = m_Infos.IndexOf(oldInfo);
            // Saved so a rejected edit can restore the flag.
            bool hadLocalPress = this.HasLocalPress;
            if (index >= 0)
            {
                // Clearing the flag for an old local press lets newInfo take over that role.
                m_Infos.RemoveAt(index);
                if (oldInfo.IsLocalPress && oldInfo.SourceKind == SourceKind.Press)
                    this.HasLocalPress = false;
            }
            if (CanAdd(newInfo))
            {
                if (index >= 0)
                    m_Infos.Insert(index, newInfo);
                if (newInfo.IsLocalPress && newInfo.SourceKind == SourceKind.Press)
                    this.HasLocalPress = true;
                Edited?.Invoke(oldInfo, newInfo);
                return true;
            }
            else
            {
                // On rejection the old entry returns to its place and the flag is restored, so the
                // list is left unchanged.
                if (index >= 0)
                    m_Infos.Insert(index, oldInfo);
                this.HasLocalPress = hadLocalPress;
                return false;
            }
        }

        public void Remove(IRollTicketSourceInfo info)
        {
            // An unknown info raises no event.
            if (!m_Infos.Contains(info))
                return;

            m_Infos.Remove(info);
            // Clears the flag only when the local press itself is removed.
            if (info.IsLocalPress && info.SourceKind == SourceKind.Press)
                this.HasLocalPress = false;
            Removed?.Invoke(info);
        }


        public bool Validate(string path, string name, SourceKind sourceKind, bool isLocalPress)
        {
            // Rejects blank input, a path that is not an absolute URI, and a URI with one segment
            // or less. For example, \\host\share has two segments and passes, while \\host alone
            // has one and fails.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(path) || !Uri.TryCreate(path, UriKind.Absolute, out Uri uri) || uri.Segments.Length <= 1)
                return false;
            // The directory must exist on disk at validation time.
            if (!new DirectoryInfo(path).Exists)
                return false;
            // The path is replaced by the URI's local form before the duplicate check.
            path = uri.LocalPath;
            return CanAdd(path, name, sourceKind, isLocalPress);
        }
    }
}

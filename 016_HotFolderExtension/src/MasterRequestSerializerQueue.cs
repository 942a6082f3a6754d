using JalbeNix.ServiceRegistry;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace HotFolderExtension
{
    /// <summary>
    /// Writes the master's requests into one client's hot folder as "&lt;name&gt;.json". A request
    /// waits while the client has not yet taken the previous file of that name; with overwrite it
    /// replaces that file (and any request of that name still waiting) at once. A client that takes
    /// nothing within SynchronizationTimeoutSeconds gets the waiting file overwritten.
    /// </summary>
    class MasterRequestSerializerQueue
    {
        static Logger log = LogManager.GetCurrentClassLogger();
        static readonly TimeSpan RETRY_INTERVAL = TimeSpan.FromMilliseconds(200);

        class Entry
        {
            public object Request;
            public string Name;
            public bool Overwrite;
            public DateTime Since = DateTime.Now;
        }

        string m_ClientFolder;
        List<Entry> m_Queue = new List<Entry>();
        Timer m_Timer;
        object m_Lock = new object();

        public MasterRequestSerializerQueue(string clientFolder)
        {
            m_ClientFolder = clientFolder;
            m_Timer = new Timer(o => Flush());
        }

        public void Add(object request, string name, bool overwrite)
        {
            lock (m_Lock)
            {
                if (overwrite)
                    m_Queue.RemoveAll(e => e.Name == name);
                m_Queue.Add(new Entry { Request = request, Name = name, Overwrite = overwrite });
            }
            Flush();
        }

        void Flush()
        {
            lock (m_Lock)
            {
                var timeout = TimeSpan.FromSeconds((ServiceExtensions.Settings[HotFolderExtensionService.SETTINGS_TYPE] as HotFolderExtensionSettings)?.SynchronizationTimeoutSeconds ?? 5);
                var waiting = new HashSet<string>();

                foreach (var e in m_Queue.ToArray())
                {
                    var file = Path.Combine(m_ClientFolder, e.Name + ".json");
                    if (waiting.Contains(e.Name))
                        continue;
                    if (File.Exists(file) && !e.Overwrite && DateTime.Now - e.Since < timeout)
                    {
                        waiting.Add(e.Name); // the client hasn't taken the previous one yet
                        continue;
                    }

                    try
                    {
                        // Written under another name first, so the client never sees half a file.
                        var tmp = file + ".tmp";
                        File.WriteAllText(tmp, JsonConvert.SerializeObject(e.Request, Formatting.Indented));
                        File.Delete(file);
                        File.Move(tmp, file);
                    }
                    catch (Exception ex)
                    {
                        log.Warn(ex, "Couldn't write {0}", file);
                    }
                    m_Queue.Remove(e);
                }

                m_Timer.Change(m_Queue.Count > 0 ? RETRY_INTERVAL : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }
    }
}

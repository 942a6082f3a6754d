using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using TubeSystem.Objects.Orders;

namespace TubeSystem.Workflow.DirectoryQueues
{
    /// <summary>
    /// The roll tickets (.item files) in one folder, kept up to date by a file watcher. A queue
    /// stands for one roll state: a ticket moved into it takes that state, and its file moves into
    /// the queue's folder.
    /// </summary>
    public class WatchingDirectoryQueue : INamedCollection, IEnumerable<RollTicket>, INotifyCollectionChanged
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly List<RollTicket> m_Rolls = new List<RollTicket>();
        private readonly bool m_DeleteCrashed;
        private readonly bool m_IncludeSubdirectories;
        private FileSystemWatcher m_Watcher;

        public event Action<WatchingDirectoryQueue> FileWatcherChanged = q => { };

        public event NotifyCollectionChangedEventHandler CollectionChanged = (s, e) => { };

        /// <summary>The queue of the given state in root\sub; with deleteCrashed the tickets found at the start are deleted.</summary>
        public WatchingDirectoryQueue(string root, string sub, RollState state, bool deleteCrashed)
            : this(Path.Combine(root, sub), state, state.ToString(), deleteCrashed, false)
        {
        }

        public WatchingDirectoryQueue(string root, string sub, RollState state)
            : this(root, sub, state, false)
        {
        }

        /// <summary>All tickets under path (with its subfolders if includeSubdirectories), of any state.</summary>
        public WatchingDirectoryQueue(string path, bool includeSubdirectories, string name)
            : this(path, RollState.None, name, false, includeSubdirectories)
        {
        }

        private WatchingDirectoryQueue(string path, RollState state, string name, bool deleteCrashed, bool includeSubdirectories)
        {
            QueuePath = path;
            LinkedState = state;
            Name = name;
            m_DeleteCrashed = deleteCrashed;
            m_IncludeSubdirectories = includeSubdirectories;
            Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(QueuePath);
                    Load(m_DeleteCrashed);
                    m_Watcher = new FileSystemWatcher(QueuePath, "*" + RollTicket.FileExtension) { IncludeSubdirectories = m_IncludeSubdirectories };
                    m_Watcher.Created += (s, e) => OnFileChanged();
                    m_Watcher.Deleted += (s, e) => OnFileChanged();
                    m_Watcher.Renamed += (s, e) => OnFileChanged();
                    m_Watcher.Changed += (s, e) => OnFileChanged();
                    m_Watcher.EnableRaisingEvents = EventsEnabled;
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Queue {0} at {1} can't be read", Name, QueuePath);
                }
                IsReady = true;
            });
        }

        public string QueuePath { get; }

        public string Name { get; }

        public RollState LinkedState { get; }

        public bool IsReady { get; private set; }

        private bool m_EventsEnabled;
        public bool EventsEnabled
        {
            get => m_EventsEnabled;
            set
            {
                m_EventsEnabled = value;
                if (m_Watcher != null)
                    m_Watcher.EnableRaisingEvents = value;
            }
        }

        public int Count { get { lock (m_Rolls) return m_Rolls.Count; } }

        public RollTicket this[int index] { get { lock (m_Rolls) return m_Rolls[index]; } }

        /// <summary>The ticket with that unique ID or roll ID, or null.</summary>
        public RollTicket this[string id]
        {
            get
            {
                lock (m_Rolls)
                    return m_Rolls.FirstOrDefault(r => r.RollUniqueID == id) ?? m_Rolls.FirstOrDefault(r => r.RollID == id);
            }
        }

        /// <summary>The oldest ticket, or null.</summary>
        public RollTicket Peek()
        {
            lock (m_Rolls)
                return m_Rolls.OrderBy(r => r.CreationTime).FirstOrDefault();
        }

        public RollTicket[] GetRollTickets()
        {
            lock (m_Rolls)
                return m_Rolls.ToArray();
        }

        /// <summary>A copy of the ticket with that ID, or null.</summary>
        public Task<RollTicket> GetRollAsync(string id)
        {
            return Task.Run(() => this[id]?.Clone());
        }

        public bool Contains(RollTicket roll)
        {
            lock (m_Rolls)
                return m_Rolls.Any(r => r.IsSameRollAs(roll));
        }

        /// <summary>Writes the ticket's file into this queue's folder.</summary>
        public void Enqueue(RollTicket roll)
        {
            roll.DeserializedFrom = QueuePath;
            roll.StoreTicket(GetTicketPath(roll));
        }

        /// <summary>Lists the ticket in this queue (once).</summary>
        public void Add(RollTicket roll)
        {
            lock (m_Rolls)
            {
                m_Rolls.RemoveAll(r => r.IsSameRollAs(roll));
                m_Rolls.Add(roll);
            }
            CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Moves the ticket into the target queue: it takes the target's state, its file is
        /// written there and then removed here.
        /// </summary>
        public void Move(RollTicket roll, WatchingDirectoryQueue target)
        {
            var oldPath = GetTicketPath(roll);
            roll.ChangeState(target.LinkedState);
            target.Enqueue(roll);
            target.Add(roll);
            if (File.Exists(oldPath) && !string.Equals(Path.GetFullPath(oldPath), Path.GetFullPath(target.GetTicketPath(roll))))
                File.Delete(oldPath);
            lock (m_Rolls)
                m_Rolls.RemoveAll(r => r.IsSameRollAs(roll));
            CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>Reads the folder again; false if it can't be read now.</summary>
        public bool ForceUpdate()
        {
            try
            {
                Load(false);
                return true;
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Queue {0} at {1} can't be read", Name, QueuePath);
                return false;
            }
        }

        private string GetTicketPath(RollTicket roll) => Path.Combine(QueuePath, roll.FileNameWithoutExt + RollTicket.FileExtension);

        private void OnFileChanged()
        {
            ForceUpdate();
            if (EventsEnabled)
                FileWatcherChanged(this);
        }

        /// <summary>
        /// Reads the ticket files; a ticket that can't be read is renamed to .error, so that it is
        /// not read again.
        /// </summary>
        private void Load(bool deleteAll)
        {
            var rolls = new List<RollTicket>();
            foreach (var file in Directory.GetFiles(QueuePath, "*" + RollTicket.FileExtension, m_IncludeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                if (deleteAll)
                {
                    log.Warn("Deleting crashed roll ticket {0}", file);
                    File.Delete(file);
                    continue;
                }
                try
                {
                    var roll = RollTicketExtensions.LoadTicket(file);
                    if (roll != null)
                        rolls.Add(roll);
                }
                catch (IOException ex)
                {
                    log.Warn(ex, "Roll ticket {0} is in use", file);
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Roll ticket {0} can't be read", file);
                    File.Move(file, Path.ChangeExtension(file, RollTicket.ErrorExtension));
                }
            }
            lock (m_Rolls)
            {
                m_Rolls.Clear();
                m_Rolls.AddRange(rolls);
            }
            CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public IEnumerator<RollTicket> GetEnumerator() => ((IEnumerable<RollTicket>)GetRollTickets()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => Name;
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TubeSystem.Objects.Orders
{
    /// <summary>
    /// Tells the other machines sharing the lock folder that this process still runs: it touches
    /// the file machine_pid in that folder every few seconds. A file not touched for a while
    /// stands for a process that ended.
    /// </summary>
    public class PIDLifeTicker
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private static readonly Dictionary<string, PIDLifeTicker> s_Tickers = new Dictionary<string, PIDLifeTicker>(StringComparer.OrdinalIgnoreCase);

        private readonly string m_File;
        private readonly Timer m_Timer;

        private PIDLifeTicker(string directory)
        {
            Directory = directory;
            m_File = Path.Combine(directory, $"{Environment.MachineName}_{Process.GetCurrentProcess().Id}");
            m_Timer = new Timer(_ => Tick(), null, TimeSpan.Zero, Interval);
        }

        public string Directory { get; }

        /// <summary>The ticker of this process in that folder, started on first use.</summary>
        public static PIDLifeTicker GetLifeTicker(string directory)
        {
            lock (s_Tickers)
            {
                if (!s_Tickers.TryGetValue(directory, out var ticker))
                    s_Tickers[directory] = ticker = new PIDLifeTicker(directory);
                return ticker;
            }
        }

        /// <summary>Whether the process on the machine ticked lately in one of the folders ticked here.</summary>
        public static bool IsAlive(string machine, int processId)
        {
            lock (s_Tickers)
            {
                foreach (var ticker in s_Tickers.Values)
                {
                    var file = Path.Combine(ticker.Directory, $"{machine}_{processId}");
                    if (File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < Timeout)
                        return true;
                }
                // without a ticker here, no one can tell: the user counts
                return s_Tickers.Count == 0;
            }
        }

        private void Tick()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.WriteAllText(m_File, DateTime.UtcNow.ToString("o"));
            }
            catch (IOException)
            {
                // the share is away for now; the next tick tries again
            }
        }
    }
}

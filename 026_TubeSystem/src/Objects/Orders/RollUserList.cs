using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TubeContracts.Inspection;

namespace TubeSystem.Objects.Orders
{
    /// <summary>
    /// Who uses a roll: a list file in the roll folder, one line per user (name, access, machine,
    /// process). Writers and readers may share a roll; one writer at a time; an exclusive user
    /// has it alone. Users whose process has ended on this machine no longer count.
    /// </summary>
    public class RollUserList
    {
        public const string FileName = "rollusers.lst";

        private enum Access { Reader, Writer, Exclusive }

        private readonly string m_Path;

        public RollUserList(IRollTicketInfo roll)
        {
            RollUniqueID = roll.RollUniqueID;
            m_Path = Path.Combine(roll.AbsoluteDirectory, FileName);
        }

        /// <summary>The roll whose users these are.</summary>
        public string RollUniqueID { get; }

        public bool RegisterReader(string name, int timeoutMs) => Update(name, timeoutMs, users => Register(users, name, Access.Reader));

        public bool RegisterWriter(string name, int timeoutMs) => Update(name, timeoutMs, users => Register(users, name, Access.Writer));

        public bool RegisterExclusive(string name, int timeoutMs) => Update(name, timeoutMs, users => Register(users, name, Access.Exclusive));

        /// <summary>Makes a registered user the exclusive one, if no one else uses the roll.</summary>
        public bool ElevateToExclusive(string name, int timeoutMs) => Update(name, timeoutMs, users =>
            users.Any(u => u.Name == name) && users.All(u => u.Name == name) && Register(users, name, Access.Exclusive));

        public bool Unregister(string name, int timeoutMs = 3000) => Update(name, timeoutMs, users =>
        {
            users.RemoveAll(u => u.Name == name && u.IsThisProcess);
            return true;
        });

        /// <summary>The users of the roll, one a line.</summary>
        public string GetUsersString()
        {
            try
            {
                return string.Join(Environment.NewLine, Read().Select(u => $"{u.Name} ({u.Access}) on {u.Machine}"));
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        private static bool Register(List<User> users, string name, Access access)
        {
            var others = users.Where(u => !(u.Name == name && u.IsThisProcess)).ToList();
            if (others.Any(u => u.Access == Access.Exclusive))
                return false;
            if (access == Access.Exclusive && others.Count > 0)
                return false;
            if (access == Access.Writer && others.Any(u => u.Access == Access.Writer))
                return false;
            users.RemoveAll(u => u.Name == name && u.IsThisProcess);
            users.Add(new User { Name = name, Access = access, Machine = Environment.MachineName, ProcessId = Process.GetCurrentProcess().Id });
            return true;
        }

        /// <summary>
        /// Changes the list under an exclusive open of its file; tries again until the change is
        /// granted or the time is up.
        /// </summary>
        private bool Update(string name, int timeoutMs, Func<List<User>, bool> change)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(m_Path));
                    using (var stream = new FileStream(m_Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        var users = Parse(stream).Where(u => u.IsAlive).ToList();
                        if (change(users))
                        {
                            stream.SetLength(0);
                            var bytes = Encoding.UTF8.GetBytes(string.Concat(users.Select(u => u + Environment.NewLine)));
                            stream.Write(bytes, 0, bytes.Length);
                            return true;
                        }
                    }
                }
                catch (IOException)
                {
                    // the list is open elsewhere: try again
                }
                if (watch.ElapsedMilliseconds >= timeoutMs)
                    return false;
                Thread.Sleep(50);
            }
        }

        private List<User> Read()
        {
            if (!File.Exists(m_Path))
                return new List<User>();
            using (var stream = new FileStream(m_Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return Parse(stream).Where(u => u.IsAlive).ToList();
        }

        private static IEnumerable<User> Parse(Stream stream)
        {
            var text = new StreamReader(stream, Encoding.UTF8, false, 1024, true).ReadToEnd();
            foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split('|');
                if (parts.Length == 4 && Enum.TryParse(parts[1], out Access access) && int.TryParse(parts[3], out var pid))
                    yield return new User { Name = parts[0], Access = access, Machine = parts[2], ProcessId = pid };
            }
        }

        private class User
        {
            public string Name;
            public Access Access;
            public string Machine;
            public int ProcessId;

            public bool IsThisProcess => Machine == Environment.MachineName && ProcessId == Process.GetCurrentProcess().Id;

            /// <summary>A user on another machine counts while that machine's life ticker runs.</summary>
            public bool IsAlive
            {
                get
                {
                    if (Machine != Environment.MachineName)
                        return PIDLifeTicker.IsAlive(Machine, ProcessId);
                    try
                    {
                        return !Process.GetProcessById(ProcessId).HasExited;
                    }
                    catch (ArgumentException)
                    {
                        return false;
                    }
                }
            }

            public override string ToString() => $"{Name}|{Access}|{Machine}|{ProcessId}";
        }
    }
}

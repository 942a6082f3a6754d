/*
 * Drives the telnet command server over loopback and compares the exact text it sends against
 * expected banners, prompts and replies. The socket tests start CommandServer on a port from
 * FreePort and connect a Peer. Every Peer read lands in one growing buffer, and ReadUntil hands
 * out consecutive slices of it, so the asserts follow the byte stream in order. The server is
 * stopped in finally so the port is released. The settings and licence tests register fake
 * settings or a licence service in the shared ServiceExtensions registries and remove them
 * afterwards. One test runs the whole program from a temporary config file through the StartTests
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using JalbeNix.ServiceRegistry;
using JalbeNix.TelnetCommandServer;
using JalbeNix.TelnetCommandServer.Commands;
using Xunit;

namespace TubeScan.Tests
{
    public class TelnetServerTests
    {
        /// <summary>
        /// A telnet peer on loopback; every read gives up after a few seconds.
        /// </summary>
        private sealed class Peer : IDisposable
        {
            /// <summary>
            /// Code page 28591 maps each byte 0–255 to the char of the same value in both
            /// directions, so bytes such as 0xff arrive as '\xff' chars that the expected strings
            /// can match exactly.
            /// </summary>
            private static readonly Encoding latin1 = Encoding.GetEncoding(28591);
            private readonly TcpClient tcp;
            private readonly NetworkStream stream;
            /// <summary>
            /// Holds everything decoded since connecting and is never trimmed, so All and the
            /// failure messages show the whole session.
            /// </summary>
            private readonly StringBuilder received = new StringBuilder();
            /// <summary>
            /// Index in received just past the last matched text; ReadUntil searches from here, so
            /// a prompt that was already matched is not matched again.
            /// </summary>
            private int consumed;

            public Peer(int port)
            {
                tcp = new TcpClient();
                tcp.Connect(IPAddress.Loopback, port);
                // Bounds each Read at five seconds; a timeout surfaces as IOException, which
                // ReadUntil turns into a failure and Closed reads as "still open".
                tcp.ReceiveTimeout = 5000;
                stream = tcp.GetStream();
            }

            public string All => received.ToString();

            public void Send(string text)
            {
                var bytes = latin1.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }

            /// <summary>reads until the text arrives; returns what came since the last match, up to its end</summary>
            public string ReadUntil(string text)
            {
                var buffer = new byte[4096];
                int at;
                // Searches from consumed and reads more only when the text is not yet there; bytes
                // after a match stay buffered for the next call.
                while ((at = received.ToString().IndexOf(text, consumed, StringComparison.Ordinal)) < 0)
                {
                    int n;
                    try { n = stream.Read(buffer, 0, buffer.Length); }
                    catch (IOException) { throw new Exception("no \"" + text + "\" in time; got: " + received); }
                    // Read returns 0 once the server has closed, which would otherwise loop
                    // forever.
                    Assert.True(n > 0, "closed before \"" + text + "\" arrived; got: " + received);
                    received.Append(latin1.GetString(buffer, 0, n));
                }
                // Example: received "abc> de> " with consumed 0 and text "> " gives at 3 and part
                // "abc> ", and consumed becomes 5; the next call finds "> " at 7 and returns "de>
                // ".
                string part = received.ToString(consumed, at + text.Length - consumed);
                consumed = at + text.Length;
                return part;
            }

            /// <summary>true when the server closes the connection</summary>
            public bool Closed()
            {
                try
                {
                    var buffer = new byte[4096];
                    // Drains whatever the server still sends until Read returns 0, the orderly
                    // close.
                    while (stream.Read(buffer, 0, buffer.Length) > 0)
                    {
                    }
                    return true;
                }
                catch (IOException e)
                {
                    // a read that times out (Mono says WouldBlock) means the connection is still open
                    return !(e.InnerException is SocketException s && (s.SocketErrorCode == SocketError.TimedOut || s.SocketErrorCode == SocketError.WouldBlock));
                }
            }

            public void Dispose()
            {
                tcp.Close();
            }
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free port; the listener is stopped again so the
        /// server can bind that port.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void LoginThenPasswordThenCommandsRun()
        {
            int port = FreePort();
            // With true the server negotiates, shows the telnet banner and asks for a login; the
            // false runs below go straight to a prompt.
            var server = CommandServer.Start(IPAddress.Loopback, port, true, "user", "secret");
            try
            {
                using (var peer = new Peer(port))
                {
                    // Negotiation bytes precede the banner, and the Login prompt ends the first
                    // slice.
                    Assert.Equal("\xff\xfb\x01\xff\xfb\x03TubeScan Telnet\r\nLogin: ", peer.ReadUntil("Login: "));
                    peer.Send("echo before login\r\nuser\r\n");
                    // A line that is not the login name is echoed without a line break and no new
                    // prompt follows; the next line, "user", is taken and answered with the
                    // password prompt.
                    Assert.Equal("echo before loginuser\r\nPassword: ", peer.ReadUntil("Password: "));
                    peer.Send("wrong\r\nsecret\r\n");
                    // Neither password is echoed, and the wrong one gets no reply at all; only the
                    // right one yields the escape prefix, the success text and the prompt.
                    Assert.Equal("\x1b[2J\x1b[HSuccessfully authenticated.\r\n> ", peer.ReadUntil("> "));
                    // typed keys are echoed; a backspace takes the last one back; \r\0 ends a line too
                    peer.Send("echo hellx\x7fo\r\0");
                    // The erase goes back as "\b \b", so the terminal blanks the x; the command
                    // then runs as "echo hello".
                    Assert.Equal("echo hellx\b \bo\r\nhello\r\n> ", peer.ReadUntil("> "));
                }
            }
            finally
            {
                // Stopping in finally frees the port even when an assert fails.
                server.Stop();
            }
        }

        [Fact]
        public void LoginWithoutPasswordLogsInAfterThePasswordPrompt()
        {
            int port = FreePort();
            // the program passes TelnetPassword as null when only TelnetLogin is configured
            var server = CommandServer.Start(IPAddress.Loopback, port, true, "user");
            try
            {
                using (var peer = new Peer(port))
                {
                    peer.ReadUntil("Login: ");
                    peer.Send("user\r\n");
                    peer.ReadUntil("Password: ");
                    // With no password configured, any text typed at the password prompt completes
                    // the login.
                    peer.Send("any\r\n");
                    Assert.Equal("\x1b[2J\x1b[HSuccessfully authenticated.\r\n> ", peer.ReadUntil("> "));
                    peer.Send("echo hello\r\n");
                    Assert.Equal("echo hello\r\nhello\r\n> ", peer.ReadUntil("> "));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void CommandPortAnswersLinesAndQuitCloses()
        {
            int port = FreePort();
            // Without the login flag the banner differs and the prompt comes at once.
            var server = CommandServer.Start(IPAddress.Loopback, port, false);
            try
            {
                using (var peer = new Peer(port))
                {
                    Assert.Equal("TubeScan CommandPort\r\n> ", peer.ReadUntil("> "));
                    peer.Send("help\r\n");
                    string help = peer.ReadUntil("\r\n> "); // commands the start registers may follow
                    // Help lists each command indented as "name: Usage ..." under the heading.
                    Assert.Contains("Command List:\r\n  help: Usage: help", help);
                    Assert.Contains("\r\n  echo: Usage: echo <text>", help);
                    // every line break goes out as \r\n
                    Assert.Equal(help.Split('\n').Length, help.Split(new[] { "\r\n" }, StringSplitOptions.None).Length);
                    // Two commands in one send; the replies come in order, each closed by its own
                    // prompt, and are read one at a time.
                    peer.Send("help quit\r\nfoo bar\r\n");
                    Assert.Equal("\r\nDescription for quit:\r\n  closes telnet session\r\n> ", peer.ReadUntil("> "));
                    // An unknown command is echoed back whole, in quotes.
                    Assert.Equal("\r\ninvalid command: 'foo bar'\r\n> ", peer.ReadUntil("> "));
                    peer.Send("quit\r\n");
                    Assert.True(peer.Closed());
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void StopClosesClientsAndListener()
        {
            int port = FreePort();
            var server = CommandServer.Start(IPAddress.Loopback, port, false);
            using (var peer = new Peer(port))
            {
                peer.ReadUntil("> ");
                // Stop must also close peers that are still connected, not only the listener.
                server.Stop();
                Assert.True(peer.Closed());
            }
            // Connect throws SocketException when nothing listens, which shows the listener was
            // released.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }

        [Fact]
        public void SettingsAreReadWrittenAndChangesPushed()
        {
            // Starts with offsets {1, 2}, the value the first get must report.
            var settings = new MarkerSettings();
            ServiceExtensions.Settings.Add(settings);
            // the settings command runs on the thread that created it, as on the program's UI thread
            SettingsCommand command = null;
            Dispatcher dispatcher = null;
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                command = new SettingsCommand();
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                // Pumps this thread's dispatcher queue until InvokeShutdown in finally;
                // IsBackground keeps the thread from holding the process open if shutdown never
                // comes.
                Dispatcher.Run();
            }) { IsBackground = true };
            ui.Start();
            // Waits until both command and dispatcher are assigned before the server can route a
            // command to them.
            Assert.True(ready.Wait(5000));
            int port = FreePort();
            var server = CommandServer.Start(IPAddress.Loopback, port, false);
            try
            {
                using (var peer = new Peer(port))
                {
                    peer.ReadUntil("> ");
                    peer.Send("settings get DifferenceMarker.Offsets\r\n");
                    // Arrays are formatted as "{ 1, 2 }", with blanks inside the braces.
                    Assert.Equal("\r\nresult: { 1, 2 }\r\n> ", peer.ReadUntil("> "));
                    peer.Send("settings subscribe DifferenceMarker.Offsets\r\n");
                    Assert.Equal("\r\nresult: True\r\n> ", peer.ReadUntil("> "));
                    // The input has no blanks after the commas, yet the reply below is formatted
                    // with them.
                    peer.Send("settings set DifferenceMarker.Offsets {3, 4, 5}\r\n");
                    // the subscription pushes the change before the reply
                    Assert.StartsWith("DifferenceMarker.Offsets: ", peer.ReadUntil("\r\nresult: { 3, 4, 5 }\r\n> "));
                    // Set writes through into the registered object itself.
                    Assert.Equal(new[] { 3, 4, 5 }, settings.Offsets);
                    peer.Send("settings list DifferenceMarker\r\nsettings get\r\n");
                    // List names the properties of the settings registered for the type, here
                    // Types and Offsets.
                    Assert.Equal("\r\nresult: {Types, Offsets}\r\n> ", peer.ReadUntil("> "));
                    // Get without a name answers with the usage text.
                    Assert.StartsWith("\r\nUsage: settings (list", peer.ReadUntil("> "));
                }
            }
            finally
            {
                server.Stop();
                command.Dispose();
                dispatcher.InvokeShutdown();
                // Removing the object restores the shared registry for other tests.
                ServiceExtensions.Settings.Remove(settings);
            }
        }

        [Fact]
        public void SettingsSetStoresTextWithoutTheSeparatingBlank()
        {
            var settings = new NamedSettings();
            ServiceExtensions.Settings.Add(settings);
            var command = new SettingsCommand();
            try
            {
                // Called directly, with no session or server; the reply lacks the line break and
                // prompt the server adds. "set DifferenceMarker.Name tube" must store "tube", not
                // " tube".
                Assert.Equal("result: tube", command.Execute(null, "settings", "set DifferenceMarker.Name tube"));
                Assert.Equal("tube", settings.Name);
            }
            finally
            {
                command.Dispose();
                ServiceExtensions.Settings.Remove(settings);
            }
        }

        [Fact]
        public void ProgramStartsTheServerFromItsConfigFile()
        {
            int port = FreePort();
            string config = Path.GetTempFileName();
            // Only an address and a port are configured, with no login.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"TelnetAddress\" value=\"127.0.0.1\" /><add key=\"TelnetPort\" value=\"" + port + "\" /></appSettings></configuration>");
            try
            {
                // the server answers while the program's input is open (TubeScan.exe the entry assembly that version reports)
                var input = new StartTests.InputWhileRunning(() =>
                {
                    using (var peer = new Peer(port))
                    {
                        // With no login configured, the telnet banner goes straight to the prompt.
                        peer.ReadUntil("TubeScan Telnet\r\n> ");
                        peer.Send("version\r\n");
                        Assert.Contains("\r\nProduct: TubeScan\r\n", peer.ReadUntil("> "));
                    }
                });
                // The program must exit with 0; the input's Failure is checked once the run has
                // returned.
                Assert.Equal(0, StartTests.RunProgramInADomainOfItsOwn(input, config));
                Assert.Null(input.Failure);
                // and is stopped once it has ended
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
            }
            finally
            {
                File.Delete(config);
            }
        }

        [Fact]
        public void LicenseShowsNoFeaturesWithoutALicence()
        {
            // Reads its licence from a path that does not exist, so no features or customer are
            // known.
            var licence = new Unlicensed();
            ServiceExtensions.Services.Register(licence);
            var command = new LicenseCommand();
            int port = FreePort();
            var server = CommandServer.Start(IPAddress.Loopback, port, false);
            try
            {
                using (var peer = new Peer(port))
                {
                    peer.ReadUntil("> ");
                    peer.Send("license features\r\nlicense customer\r\n");
                    // The heading comes with nothing under it.
                    Assert.Equal("\r\nPermanentLicenses:\r\n> ", peer.ReadUntil("> "));
                    Assert.Equal("\r\nCustomer:\r\n> ", peer.ReadUntil("> "));
                }
            }
            finally
            {
                server.Stop();
                command.Dispose();
                ServiceExtensions.Services.Unregister(licence);
            }
        }

        /// <summary>the licence service as it stands with no licence file</summary>
        private class Unlicensed : Brilato.Licensing.LicenseServiceImpl, IService
        {
            /// <summary>
            /// A new Guid makes the file name fresh on each run, so no licence file is ever found
            /// there.
            /// </summary>
            public Unlicensed() : base(Brilato.Licensing.LicenseFactory.ReadLicense(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic")))
            {
            }

            public ServiceType ServiceType => ServiceType.License;
        }

        private class NamedSettings : ISettings
        {
            public event PropertyChangedEventHandler PropertyChanged;
            public IEnumerable<SettingsType> Types => new[] { SettingsType.DifferenceMarker };
            public string Name { get; set; }
        }

        private class MarkerSettings : ISettings
        {
            private int[] offsets = { 1, 2 };
            public event PropertyChangedEventHandler PropertyChanged;
            public IEnumerable<SettingsType> Types => new[] { SettingsType.DifferenceMarker };

            public int[] Offsets
            {
                get { return offsets; }
                // Raising PropertyChanged here is what drives the pushes that a settings
                // subscription sends.
                set { offsets = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Offsets))); }
            }
        }
    }
}

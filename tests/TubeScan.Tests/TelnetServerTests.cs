using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalbeNix.TelnetCommandServer;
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
            private readonly TcpClient tcp;
            private readonly NetworkStream stream;
            public readonly StringBuilder Received = new StringBuilder();

            public Peer(int port)
            {
                tcp = new TcpClient();
                tcp.Connect(IPAddress.Loopback, port);
                tcp.ReceiveTimeout = 5000;
                stream = tcp.GetStream();
            }

            public void Send(string text)
            {
                var bytes = Encoding.GetEncoding(28591).GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }

            /// <summary>reads until the text has arrived and returns all read so far</summary>
            public string ReadUntil(string text)
            {
                var buffer = new byte[4096];
                while (Received.ToString().IndexOf(text, StringComparison.Ordinal) < 0)
                {
                    int n;
                    try { n = stream.Read(buffer, 0, buffer.Length); }
                    catch (IOException) { throw new Exception("no \"" + text + "\" in time; got: " + Received); }
                    Assert.True(n > 0, "closed before \"" + text + "\" arrived; got: " + Received);
                    Received.Append(Encoding.GetEncoding(28591).GetString(buffer, 0, n));
                }
                return Received.ToString();
            }

            /// <summary>true when the server closes the connection</summary>
            public bool Closed()
            {
                try
                {
                    var buffer = new byte[4096];
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        Received.Append(Encoding.GetEncoding(28591).GetString(buffer, 0, n));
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
            var server = CommandServer.Start(IPAddress.Loopback, port, true, "user", "secret");
            try
            {
                using (var peer = new Peer(port))
                {
                    Assert.StartsWith("\xff\xfb\x01\xff\xfb\x03", peer.ReadUntil("TubeScan Telnet\r\nLogin: "));
                    peer.Send("echo before login\r\n");
                    peer.Send("user\r\n");
                    Assert.DoesNotContain("before login\r\n", peer.ReadUntil("\r\nPassword: "));
                    peer.Send("wrong\r\nsecret\r\n");
                    peer.ReadUntil("Successfully authenticated.\r\n> ");
                    Assert.DoesNotContain("secret", peer.Received.ToString());
                    // typed keys are echoed; a backspace takes the last one back
                    peer.Send("echo hellx\x7fo\r\0");
                    Assert.EndsWith("echo hellx\b \bo\r\nhello\r\n> ", peer.ReadUntil("hello\r\n> "));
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
            var server = CommandServer.Start(IPAddress.Loopback, port, false);
            try
            {
                using (var peer = new Peer(port))
                {
                    Assert.Equal("TubeScan CommandPort\r\n> ", peer.ReadUntil("> "));
                    peer.Send("help\r\n");
                    string help = peer.ReadUntil("version: prints the version information\r\n"); // commands the start registers may follow
                    Assert.Contains("Command List:\r\n  help: Usage: help", help);
                    Assert.Contains("\r\n  echo: Usage: echo <text>", help);
                    // every line break goes out as \r\n
                    Assert.Equal(help.Split('\n').Length, help.Split(new[] { "\r\n" }, StringSplitOptions.None).Length);
                    peer.Send("help quit\r\nfoo bar\r\n");
                    peer.ReadUntil("Description for quit:\r\n  closes telnet session\r\n> ");
                    peer.ReadUntil("invalid command: 'foo bar'\r\n> ");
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
                server.Stop();
                Assert.True(peer.Closed());
            }
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }
    }
}

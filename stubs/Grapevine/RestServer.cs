// Stand-in for the Grapevine REST server library, which is not served here: only what the hot-folder
// plug-in (016) calls. RestServer listens through System.Net.HttpListener on
// http(s)://Host:Port/; no route is registered anywhere in the program, so every request is
// answered with 404 Not Found.
using System;
using System.Net;
using System.Threading;

namespace Grapevine.Server
{
    public class RestServer : IDisposable
    {
        private HttpListener m_Listener;
        private Thread m_Thread;
        private bool m_LogToConsole;

        public bool UseHttps { get; set; }
        public string Host { get; set; } = "localhost";
        public string Port { get; set; } = "1234";
        public bool IsListening => m_Listener != null && m_Listener.IsListening;

        public string ListenerPrefix => $"{(UseHttps ? "https" : "http")}://{Host}:{Port}/";

        public void Start()
        {
            if (IsListening)
                return;

            var listener = new HttpListener();
            listener.Prefixes.Add(ListenerPrefix);
            listener.Start();
            m_Listener = listener;
            m_Thread = new Thread(() => Listen(listener)) { IsBackground = true, Name = "RestServer" };
            m_Thread.Start();
        }

        public void Stop()
        {
            if (IsListening)
                m_Listener.Stop();
        }

        public void Dispose()
        {
            m_Listener?.Close();
            m_Listener = null;
        }

        internal void EnableConsoleLog()
        {
            m_LogToConsole = true;
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                if (m_LogToConsole)
                    Console.WriteLine("{0} {1}: no route", context.Request.HttpMethod, context.Request.Url);
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.Close();
            }
        }
    }

    public static class RestServerExtensions
    {
        /// <summary>
        /// Writes the requests the server could not route to the console; the level is accepted as
        /// given (only unrouted requests are logged here).
        /// </summary>
        public static void LogToConsole(this RestServer server, NLog.LogLevel level)
        {
            server.EnableConsoleLog();
        }
    }
}


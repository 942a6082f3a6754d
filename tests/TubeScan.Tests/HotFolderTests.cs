/*
 * Exercises the hot folder extension through the file system. Request JSON files dropped into the
 * watched folder get response files and are moved to a backup folder. Unknown requests are
 * reported as errors, and a request is not taken while its writer still holds it open. Further
 * tests check that a master writes a lane change into every client folder and that the extension
 * manager loads the extension from a copied assembly. Each test instance registers a workflow
 * service that answers GetCurrentOrder and subscribes to the watcher's errors; Dispose undoes
 * both, stops the watcher and removes the folder. WaitFor polls because all results arrive
 * asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using HotFolderExtension;
using JalbeNix.ServiceRegistry;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// Tests in this collection run one at a time, since they share one folder on disk and the
    /// static watcher.
    /// </summary>
    [CollectionDefinition(nameof(HotFolderTests), DisableParallelization = true)]
    public class HotFolderCollection
    {
    }

    /// <summary>
    /// The hot folder runs with its default settings; here the default folder name is a folder
    /// below the current directory.
    /// </summary>
    [Collection(nameof(HotFolderTests))]
    public class HotFolderTests : IDisposable
    {
        /// <summary>
        /// Resolved once from a fresh default settings object, so every test and Dispose use the
        /// same absolute path.
        /// </summary>
        private static readonly string Folder = Path.GetFullPath(new HotFolderExtensionSettings().Folder);
        /// <summary>
        /// Filled by the watcher's error event, which can fire on another thread; that is why both
        /// OnError and the reader in UnknownRequestIsReported lock it.
        /// </summary>
        private readonly List<string> m_Errors = new List<string>();
        private readonly IService m_Workflow;

        public HotFolderTests()
        {
            // The QLink-Connect service is core's; a stand-in with one order answers here.
            m_Workflow = Fake.Of<IService>(("ServiceType", ServiceType.QLinkConnect),
                ("GetCurrentOrder", new GetOrderResponse { Order = new ConnectOrder { OrderID = "4711" } }));
            ServiceExtensions.Register(m_Workflow);
            HotFolderWatcher.OnError += OnError;
        }

        public void Dispose()
        {
            HotFolderWatcher.OnError -= OnError;
            // The watcher is stopped before the folder is deleted, so it takes no new files while
            // the folder goes.
            HotFolderWatcher.Uninitialize();
            ServiceExtensions.Services.Unregister(m_Workflow);
            // A request still being answered may write into the folder while it goes.
            for (int i = 0; Directory.Exists(Folder); i++)
            {
                try { Directory.Delete(Folder, true); }
                catch (IOException) when (i < 50) { Thread.Sleep(100); }
            }
        }

        private void OnError(Exception e, string message)
        {
            lock (m_Errors)
                m_Errors.Add(message);
        }

        private static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            // The condition is checked once more after the deadline, so one that became true
            // during the last sleep still counts.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void RequestGetsItsResponseAndGoesToTheBackup()
        {
            HotFolderWatcher.Initialize();
            File.WriteAllText(Path.Combine(Folder, "GetCurrentOrderRequest.json"), "{}");

            var response = Path.Combine(Folder, "GetCurrentOrderResponse.json");
            Assert.True(WaitFor(() => File.Exists(response)));
            // The response carries the order id that the registered workflow object returns from
            // GetCurrentOrder.
            Assert.Equal("4711", (string)JObject.Parse(File.ReadAllText(response))["Order"]["OrderID"]);
            Assert.True(WaitFor(() => !File.Exists(Path.Combine(Folder, "GetCurrentOrderRequest.json"))));
            // The backup copy carries a prefix before _GetCurrentOrderRequest.json; exactly one
            // such file must exist.
            Assert.Single(Directory.GetFiles(Path.Combine(Folder, "CommunicationBackup"), "*_GetCurrentOrderRequest.json"));
        }

        [Fact]
        public void UnknownRequestIsReported()
        {
            HotFolderWatcher.Initialize();
            File.WriteAllText(Path.Combine(Folder, "MakeCoffeeRequest.json"), "{}");

            // Only the message is checked: it must name the unknown request file.
            Assert.True(WaitFor(() => { lock (m_Errors) return m_Errors.Any(m => m.Contains("MakeCoffeeRequest")); }));
        }

        [Fact]
        public void FileStillOpenByItsWriterIsNotTaken()
        {
            HotFolderWatcher.Initialize();
            var request = Path.Combine(Folder, "GetCurrentOrderRequest.json");
            var response = Path.Combine(Folder, "GetCurrentOrderResponse.json");
            // FileShare.None keeps the file locked, and the half-written "{" sits there for 2.5 s;
            // no response may appear during that time.
            using (var writer = new StreamWriter(new FileStream(request, FileMode.Create, FileAccess.Write, FileShare.None)))
            {
                writer.Write("{");
                writer.Flush();
                Thread.Sleep(2500);
                Assert.False(File.Exists(response));
                writer.Write("}");
            }
            // Disposing the writer completes the JSON and releases the lock, after which the
            // request must be answered.
            Assert.True(WaitFor(() => File.Exists(response)));
        }

        [Fact]
        public void MasterWritesLaneChangeIntoEachClientFolder()
        {
            var clients = new[] { Path.Combine(Folder, "client1"), Path.Combine(Folder, "client2") };
            foreach (var c in clients)
                Directory.CreateDirectory(c);
            // RunAsMaster with two client folders: the master must write into both of them.
            var settings = new HotFolderExtensionSettings { RunAsMaster = true, ClientFolders = clients.ToList() };
            settings.Register();

            // The services the master follows, as stand-ins; the registry gets its own back afterwards.
            var types = new[] { ServiceType.Inspection, ServiceType.StatusMessage, ServiceType.CameraInfo, ServiceType.Storage, ServiceType.RollCounter, ServiceType.Lane };
            // Taken before the fakes replace them, so the finally can register them again; OfType
            // drops empty slots.
            var previous = types.Select(t => ServiceExtensions.Services[t]).OfType<IService>().ToList();
            // The first five types get fakes that answer only ServiceType; the sixth, for Lane,
            // also returns two web lanes.
            var fakes = types.Take(5).Select(t => Fake.Of<IService>(("ServiceType", t))).ToList();
            fakes.Add(Fake.Of<IService>(("ServiceType", ServiceType.Lane), ("GetWebLanes", new[] { Lane(10, 50), Lane(60, 70) })));
            fakes.ForEach(ServiceExtensions.Register);
            var rollSettings = Fake.Of<ISettings>(("Types", new[] { SettingsType.Roll }));
            rollSettings.Register();
            try
            {
                var master = new HotFolderMasterService();
                // Initialize is called only when the constructor has not already initialized the
                // master.
                if (!master.Initialized)
                    master.Initialize();
                ((Fake)RemotingServices.GetRealProxy(fakes[5])).Raise("LanesChangeFinalized");

                foreach (var c in clients)
                {
                    var file = Path.Combine(c, "LaneChangeRequest.json");
                    Assert.True(WaitFor(() => File.Exists(file)));
                    var request = JObject.Parse(File.ReadAllText(file));
                    // Lane(10, 50) and Lane(60, 70): the offset is the first lane's LeftMM, 10,
                    // and the entries 50 and 70 match the two WidthMM values.
                    Assert.Equal(10.0, (double)request["LaneOffset"]);
                    Assert.Equal(new[] { 50.0, 70.0 }, request["Lanes"].Select(l => (double)l));
                }
            }
            finally
            {
                fakes.ForEach(ServiceExtensions.Services.Unregister);
                previous.ForEach(ServiceExtensions.Register);
                rollSettings.UnRegister();
                settings.UnRegister();
            }
        }

        [Fact]
        public void ExtensionManagerLoadsTheEnabledPlugIn()
        {
            // The hot folder assembly itself is copied into the Extensions folder, where the
            // manager is pointed.
            var extensions = Directory.CreateDirectory(Path.Combine(Folder, "Extensions")).FullName;
            var plugIn = typeof(HotFolderWatcher).Assembly.Location;
            File.Copy(plugIn, Path.Combine(extensions, Path.GetFileName(plugIn)));
            var enabled = new Brilato.Core.ExtensionManager.ExtensionSettings();
            enabled.EnabledExtensions.Add("HotFolder");
            enabled.Register();

            var manager = new Brilato.Core.ExtensionManager.ExtensionManager(extensions);
            var errors = 0;
            // Interlocked, because the error event can arrive on a watcher thread while the test
            // thread polls the counter.
            manager.OnError += (e, m) => Interlocked.Increment(ref errors);
            manager.Initialize();
            try
            {
                File.WriteAllText(Path.Combine(Folder, "MakeCoffeeRequest.json"), "{}");
                // An error for the unknown request shows that the loaded extension is watching the
                // folder.
                Assert.True(WaitFor(() => errors > 0));
            }
            finally
            {
                manager.Uninitialize();
                enabled.UnRegister();
            }
        }

        private static IWebLane Lane(double left, double width)
        {
            return Fake.Of<IWebLane>(("LeftMM", left), ("WidthMM", width));
        }

        /// <summary>
        /// An object that passes as any interface: members answer from Results (or their default
        /// value), event handlers are kept for Raise.
        /// </summary>
        private class Fake : RealProxy, IRemotingTypeInfo
        {
            /// <summary>
            /// Keyed by member name; properties are stored under their name without the get_
            /// prefix.
            /// </summary>
            private readonly Dictionary<string, object> m_Results = new Dictionary<string, object>();
            /// <summary>
            /// Keyed by event name; a later add_ for the same event replaces the earlier handler.
            /// </summary>
            private readonly Dictionary<string, Delegate> m_Handlers = new Dictionary<string, Delegate>();

            private Fake(Type type) : base(type)
            {
            }

            public static T Of<T>(params (string member, object result)[] results)
            {
                var fake = new Fake(typeof(T));
                foreach (var r in results)
                    fake.m_Results[r.member] = r.result;
                return (T)fake.GetTransparentProxy();
            }

            public void Raise(string name)
            {
                // Calls the kept handler with no arguments; the dictionary throws
                // KeyNotFoundException if nothing subscribed to that event.
                m_Handlers[name].DynamicInvoke();
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var name = call.MethodName;
                var returnType = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
                // An add_ call stores the handler and then falls through, getting the default
                // answer for its void return.
                if (name.StartsWith("add_"))
                    m_Handlers[name.Substring(4)] = (Delegate)call.Args[0];
                // A stored result wins. Otherwise value types get their default and reference
                // types get null, so an unset bool answers false.
                if (!m_Results.TryGetValue(name.StartsWith("get_") ? name.Substring(4) : name, out var result) && returnType.IsValueType && returnType != typeof(void))
                    result = Activator.CreateInstance(returnType);
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }

            public string TypeName { get; set; }

            /// <summary>
            /// Answering true lets the transparent proxy be cast to whatever interface Of asks for,
            /// such as ISettings or IWebLane.
            /// </summary>
            public bool CanCastTo(Type fromType, object o) => true;
        }
    }
}

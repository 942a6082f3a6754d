/*
 * Static entry point for the hot folder. Initialize registers the settings, optionally starts the
 * master service and the REST server, prepares and cleans the folder, and then watches it for
 * *Request.json files. Each such file is passed to a lazily created RequestContext. Uninitialize
 * disposes the watcher and the server, after which Initialize can run again.
 */
using AuxiliaryFunctions;
using Grapevine.Server;
using Newtonsoft.Json;
using NLog;
using JalbeNix.ServiceRegistry;
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;

namespace HotFolderExtension
{
    public class HotFolderWatcher
    {
        static Logger log = LogManager.GetCurrentClassLogger();
        public static event Action<Exception, string> OnError = (e, s) => { };

        static FileWatcher s_watcher = null;
        static HotFolderExtensionSettings s_settings;
        static RequestContext s_RequestProcessor = null;
        static RestServer s_server;

        public static void Initialize()
        {
            // The watcher doubles as the "already initialized" flag.
            if (s_watcher == null)
            {
                s_settings = new HotFolderExtensionSettings();
                JalbeNix.ServiceRegistry.ISerializableSettingExtensions.Register(s_settings);

                if (s_settings.RunAsMaster)
                {
                    log.Info($"Running as HotFolderMaster for the following clients: {string.Join(", ", s_settings.ClientFolders)}");
                    // No reference is kept; the service's constructor registers itself.
                    new HotFolderMasterService();
                }

                if (s_settings.CommunicationMode != CommunicationMode.Disabled)
                {
                    try
                    {
                        StartServer();
                    }
                    catch (Exception ex)
                    {
                        // Assumes the HTTP URL reservation is missing and adds one for the current
                        // Windows user with netsh. s_server was assigned by the failed
                        // StartServer, which supplies ListenerPrefix. A second failure is not
                        // caught, so Initialize throws and no watcher is created.
                        log.Warn(ex, "Couldn't start server. Try to create UserACL");
                        var user = WindowsIdentity.GetCurrent().Name;

                        var exitCode = Processes.RunAndWait(@"c:\Windows\system32\netsh.exe", new string[] { "http", "add", "urlacl", $"url=" + s_server.ListenerPrefix, $"user=" + user, "listen=yes" }, true);

                        if (exitCode != 0)
                            log.Warn("Couldn't execute netsh: ExitCode={0}", exitCode);

                        StartServer();
                    }
                }

                try
                {
                    // Failures are only logged; cleanup and watching go ahead regardless.
                    Directory.CreateDirectory(s_settings.Folder);
                    Directory.CreateDirectory(s_settings.BackupFolder);
                }
                catch (Exception ex)
                {
                    log.Warn(ex, $"Couldn't create folder {s_settings.Folder}");
                }

                if (s_settings.CleanHotFolderOnStartup)
                {
                    var trashFolder = Path.Combine(s_settings.Folder, "Cleanup", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                    // The timestamped Cleanup folder is created only when the first file is found,
                    // so an empty hot folder leaves no empty folder behind. Only top-level files
                    // are moved, so subfolders, Cleanup included, stay in place.
                    bool move = true;

                    foreach (var f in Directory.EnumerateFiles(s_settings.Folder))
                    {
                        if (move)
                        {
                            log.Info("Cleaning HotFolder: moving files to {0}", trashFolder);
                            Directory.CreateDirectory(trashFolder);
                            move = false;
                        }

                        try
                        {
                            var fileName = Path.GetFileName(f);
                            var newFileName = Path.Combine(trashFolder, fileName);

                            log.Info($"Moving {fileName}");
                            File.Move(f, newFileName);
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be moved stays where it is and is logged, and the
                            // remaining files are still processed.
                            log.Warn(ex, "Couldn't cleanup {0}. Error moving file {1}", s_settings.Folder, Path.GetFileName(f));
                        }
                    }
                }

                // The watch covers the top level only, so files under Cleanup or under a backup
                // subfolder inside the hot folder are not picked up.
                s_watcher = new FileWatcher(s_settings.Folder, "*Request.json", false);
                s_watcher.Created += OnFileCreated;
            }
        }

        public static void Uninitialize()
        {
            s_watcher?.Dispose();
            s_watcher = null;

            if (s_server != null)
            {
                // s_RequestProcessor is not reset, so after a later Initialize, requests still go
                // through the context built with the earlier settings object.
                s_server.Stop();
                s_server.Dispose();
                s_server = null;
            }
        }

        static void StartServer()
        {
            s_server = new RestServer
            {
                UseHttps = s_settings.CommunicationMode == CommunicationMode.HTTPS,
                Host = s_settings.HostName,
                Port = s_settings.Port.ToString(),
            };

            // When enabled, console logging is set to the Fatal level.
            if(s_settings.EnableRestConsoleLogging)
                s_server.LogToConsole(LogLevel.Fatal);

            s_server.Start();
        }

        internal static void FireOnError(Exception e, string msg)
        {
            OnError(e, msg);
        }

        private static void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            // The context is created on the first request file, and this handler runs on the
            // FileWatcher timer thread.
            if (s_RequestProcessor == null)
            {
                s_RequestProcessor = new RequestContext(s_settings);
            }

            s_RequestProcessor.Execute(e.FullPath);
        }
    }
}

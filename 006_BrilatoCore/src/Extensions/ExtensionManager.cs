/*
 * Finds extension assemblies in a directory and loads those named in ExtensionSettings, or all of
 * them when asked. It collects public static parameterless Initialize and Uninitialize methods
 * from their non-generic classes. A flag makes Initialize and Uninitialize run those lists
 * alternately, never twice in a row. An assembly resolve handler loads dependencies from the same
 * directory. OnError events declared on extension types are forwarded to this manager's OnError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using NLog;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using JalbeNix.ServiceRegistry;

namespace Brilato.Core.Extensions
{
    public class ExtensionManager
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private string m_Directory;
        private const string INITIALIZER_NAME = "Initialize";
        private const string UNINITIALIZER_NAME = "Uninitialize";

        private bool initialized = false;

        /// <summary>
        /// Defaults to an Extensions folder beside the entry assembly.
        /// </summary>
        public ExtensionManager(bool loadAllSettings = false) : this(StandardExtensionDir, "*.TubeExtension.dll", loadAllSettings) { }
        /// <summary>
        /// Starts with an empty handler, so raising it never needs a null check.
        /// </summary>
        public event Action<Exception, string> OnError = (a, b) => { };
        private List<MethodInfo> m_Initializers = new List<MethodInfo>();
        private List<MethodInfo> m_Uninitializers = new List<MethodInfo>();

        public ExtensionManager(string directory, string pattern = "*.TubeExtension.dll", bool loadAll = false)
        {
            // With no directory, no resolve handler is added and both method lists stay empty, so
            // Initialize runs nothing.
            if (!Directory.Exists(directory))
            {
                logger.Info($"Extension directory doesn't exist: {directory}");
                return;
            }

            m_Directory = directory;
            // Registered before any load, so dependencies requested during GetTypes are found
            // here.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            var settings = LoadSettings();

            // Unless loadAll is set, a file passes only if its name up to the first dot is
            // enabled, e.g. HotFolder.TubeExtension.dll matches "HotFolder".
            foreach (var file in Directory.EnumerateFiles(directory, pattern).Where(f => loadAll || settings.Contains(f)))
            {
                // Any exception, including a type load failure or a mismatched OnError signature,
                // skips the rest of that assembly but not other files.
                try
                {
                    logger.Info($"Loading assembly {file}");
                    var assembly = Assembly.LoadFile(file);

                    var types = assembly.GetTypes().Where(a => a.IsClass && !a.IsGenericType);

                    foreach (var type in types)
                    {
                        var methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public)
                            .Where(a => a.Name == INITIALIZER_NAME || a.Name == UNINITIALIZER_NAME)
                            .Where(a => !a.IsGenericMethod && !a.ContainsGenericParameters)
                            .Where(a => a.GetParameters().Length == 0);

                        foreach (var init in methods)
                        {
                            if (init.Name == INITIALIZER_NAME)
                            {
                                m_Initializers.Add(init);
                            }
                            else
                            {
                                m_Uninitializers.Add(init);
                            }
                        }

                        // Binds the private FireOnError to an event named OnError. Creating the
                        // delegate throws when the event's handler type does not match (Exception,
                        // string).
                        var e = type.GetEvent("OnError");
                        if (e != null)
                        {
                            var handler = Delegate.CreateDelegate(e.EventHandlerType, this, "FireOnError");
                            e.AddEventHandler(this, handler);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, $"Error loading assembly {file}");
                }

            }
        }

        private static ExtensionSettings LoadSettings()
        {
            // If storage exists but no extension settings are registered, it saves a template as
            // an example file. It then returns empty settings, so nothing loads unless loadAll is
            // set.
            var storageService = ServiceExtensions.Services[ServiceType.StorageService] as IStorageService;
            var settings = ServiceExtensions.Settings[SettingsType.Extension] as ExtensionSettings;

            if (storageService != null && storageService.SystemStorage != null && settings == null)
            {
                storageService.SystemStorage.Save("ExtensionSettingsExample.xml", ExtensionSettings.GetTemplate());
                logger.Info("No Extension Settings found. Loading no extensions.");
            }

            if (settings == null)
            {
                settings = new ExtensionSettings();
            }

            return settings;
        }

        private void FireOnError(Exception e, string msg)
        {
            OnError(e, msg);
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Takes the simple name before the first comma, e.g. "Foo.Bar, Version=…" becomes
                // Foo.Bar.dll in the extension directory. It returns null when that file is absent
                // or loading fails.
                var shortName = args.Name.Split(',')[0] + ".dll";
                var file = Path.Combine(m_Directory, shortName);

                if (!File.Exists(file))
                {
                    return null;
                }

                return Assembly.LoadFile(file);
            }
            catch
            {
                return null;
            }
        }

        [SuppressMessage("CodeMaid", "CA1806:unused return value", Justification = "its there, use it")]
        public void Initialize()
        {
            if (initialized) { return; }
            initialized = true;
            RunActions(m_Initializers);
        }

        [SuppressMessage("CodeMaid", "CA1806:unused return value", Justification = "its there, use it")]
        public void Uninitialize()
        {
            if (!initialized) { return; }
            initialized = false;
            RunActions(m_Uninitializers);
        }

        /// <summary>
        /// Runs the methods in discovery order. A throwing method is logged and the rest still run.
        /// </summary>
        private static void RunActions(List<MethodInfo> methods)
        {
            foreach (var method in methods)
            {
                try
                {
                    method.Invoke(null, null);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, $"Error when calling extension Method: {method.DeclaringType.AssemblyQualifiedName}.{method.DeclaringType.FullName}.{method.Name}");
                }
            }
        }

        /// <summary>
        /// Converts the entry assembly's CodeBase URI into a file path, unescaping characters such
        /// as spaces.
        /// </summary>
        private static string StandardExtensionDir
        {
            get
            {
                var filePath = new UriBuilder(Assembly.GetEntryAssembly().CodeBase);
                return Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(filePath.Path)), "Extensions");
            }
        }
    }
}

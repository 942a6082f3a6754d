/*
 * Finds extension assemblies in a directory and loads those the extension settings allow, or all
 * of them when asked. It collects each public static parameterless Initialize and Uninitialize
 * method they declare, and hooks their OnError events to this manager's own OnError. Initialize
 * and Uninitialize then run the collected methods once per pairing. Dependencies of the extensions
 * are resolved from the same directory through an AppDomain resolve handler.
 */
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Brilato.Core.ExtensionManager
{
    public class ExtensionManager
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const string INITIALIZER_NAME = "Initialize";
        private const string UNINITIALIZER_NAME = "Uninitialize";

        public ExtensionManager(bool loadAllSettings = false)
            : this(StandardExtensionDir, "*.TubeExtension.dll", loadAllSettings)
        {
        }

        private string directory;
        private List<MethodInfo> initializers = new List<MethodInfo>();
        private List<MethodInfo> uninitializers = new List<MethodInfo>();
        /// <summary>
        /// Starts with an empty handler, so FireOnError can raise it without a null check even when
        /// no one has subscribed.
        /// </summary>
        public event Action<Exception, string> OnError = new Action<Exception, string>((a, b) => { });

        public ExtensionManager(string directory, string pattern = "*.TubeExtension.dll", bool loadAll = false)
        {
            // A missing directory leaves both method lists empty and registers no resolve handler,
            // so Initialize and Uninitialize then do nothing.
            if (!Directory.Exists(directory))
            {
                logger.Info("Extension directory doesn't exist: {0}", directory);
                return;
            }

            this.directory = directory;
            // Registered before any extension loads, so that references from an extension to other
            // DLLs in the same folder can be resolved while its types are read.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            var settings = LoadSettings();

            foreach (string fileName in Directory.EnumerateFiles(directory, pattern).Where(f => loadAll || settings.Contains(f)))
            {
                // Failures are caught per file, so one broken assembly is logged and skipped while
                // the rest still load.
                try
                {
                    logger.Info("Loading assembly {0}", fileName);
                    var assembly = Assembly.LoadFile(fileName);
                    foreach (Type type in assembly.GetTypes().Where(a => a.IsClass && !a.IsGenericType))
                    {
                        // Only non-generic, parameterless public static methods with exactly these
                        // names are collected; overloads that take parameters are ignored.
                        foreach (MethodInfo initializerMethod in type.GetMethods(BindingFlags.Static | BindingFlags.Public).Where(a => (a.Name.Equals(INITIALIZER_NAME) || a.Name.Equals(UNINITIALIZER_NAME)) && !a.IsGenericMethod && !a.ContainsGenericParameters && a.GetParameters().Length == 0))
                        {
                            if (initializerMethod.Name == INITIALIZER_NAME)
                            {
                                initializers.Add(initializerMethod);
                            }
                            else
                            {
                                uninitializers.Add(initializerMethod);
                            }
                        }

                        EventInfo onError = type.GetEvent("OnError");
                        if (onError != null)
                        {
                            // The event is bound by name to the private FireOnError, so an
                            // extension's errors come out through this manager's OnError.
                            Delegate handler = Delegate.CreateDelegate(onError.EventHandlerType, this, "FireOnError");
                            onError.AddEventHandler(this, handler);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Error loading assembly {0}", fileName);
                }
            }
        }

        private static ExtensionSettings LoadSettings()
        {
            IStorageService storageService = ServiceExtensions.Services[ServiceType.Storage] as IStorageService;
            ExtensionSettings settings = ServiceExtensions.Settings[SettingsType.Extension] as ExtensionSettings;

            // When storage is available but no extension settings exist, an example file enabling
            // "HotFolder" is written for reference. Nothing is read back from that file.
            if (storageService != null && storageService.SystemStorage != null)
            {
                if (settings == null)
                {
                    ExtensionSettings exampleSettings = new ExtensionSettings();
                    exampleSettings.EnabledExtensions.Add("HotFolder");
                    storageService.SystemStorage.Save("ExtensionSettingsExample.xml", exampleSettings);
                    logger.Info("No Extension Settings found. Loading no extensions.");
                }
            }

            // A fresh default instance replaces missing settings, so the file filter in the
            // constructor always has an object to query.
            if (settings == null)
                settings = new ExtensionSettings();

            return settings;
        }

        // Named this way so it can be bound by reflection
        // ReSharper disable once UnusedMember.Global
        private void FireOnError(Exception e, string msg)
        {
            OnError(e, msg);
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Keeps only the simple name before the first comma, so "Some.Lib, Version=...,
                // Culture=..." looks for "Some.Lib.dll" in the extension directory. A null return
                // on a missing file or an error lets the runtime go on with its normal failure.
                var fileName = args.Name.Split(',')[0] + ".dll";
                var path = Path.Combine(directory, fileName);
                if (!File.Exists(path))
                    return null;
                return Assembly.LoadFile(path);
            }
            catch
            {
                return null;
            }
        }

        private bool initialized = false;

        public void Initialize()
        {
            // The flag makes repeated calls harmless, and Uninitialize only runs after a matching
            // Initialize.
            if (initialized)
                return;

            initialized = true;
            RunActions(initializers);
        }

        public void Uninitialize()
        {
            if (!initialized)
                return;
            initialized = false;
            RunActions(uninitializers);
        }

        private void RunActions(List<MethodInfo> methods)
        {
            foreach (var method in methods)
            {
                try
                {
                    // The methods are static, so they are invoked without a target; an exception
                    // from one is logged and the next still runs.
                    method.Invoke(null, null);
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Error when calling extension Method: {0}.{1}.{2}", method.DeclaringType.AssemblyQualifiedName, method.DeclaringType.FullName, method.Name);
                }
            }
        }

        private static string StandardExtensionDir
        {
            get
            {
                // The code base is a URI, so its path is unescaped (%20 becomes a space, for
                // example) before "Extensions" is placed beside the entry executable's folder.
                var codebase = Assembly.GetEntryAssembly().CodeBase;
                var uri = new UriBuilder(codebase);
                var path = Uri.UnescapeDataString(uri.Path);
                return Path.Combine(Path.GetDirectoryName(path), "Extensions");
            }
        }
    }
}

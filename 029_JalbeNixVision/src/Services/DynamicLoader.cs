/*
 * Discovers camera driver loaders at run time. It scans a directory, by default the folder of the
 * executing assembly, for files matching *.Camera.dll and loads each one. From each loaded file it
 * collects the value of a public static "Instance" property on every non-generic class that
 * implements IDriverDeviceLoader, keeping only those that report IsInstalled. An AssemblyResolve
 * handler lets those drivers find their dependencies in the same directory. A failure in one file
 * is logged and that file skipped, so the others still load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NLog;
using JalbeNix.Vision.DriverContracts;
using JalbeNix.Vision.Exceptions;

namespace JalbeNix.Vision.Services
{
    internal class DynamicLoader
    {
        private const string CAMERA_LOADER_NAME = "Instance";

        private static readonly ILogger log = LogManager.GetCurrentClassLogger();
        private readonly string m_directory;

        /// <summary>
        /// Empty when the directory is missing or no installed driver was found.
        /// </summary>
        public IEnumerable<IDriverDeviceLoader> DeviceLoaders => singletonGetters.AsEnumerable();

        #region Private Fields

        private readonly List<IDriverDeviceLoader> singletonGetters = new List<IDriverDeviceLoader>();
        #endregion Private Fields

        #region Public Constructors

        public DynamicLoader() : this(StandardCameraDir)
        {
        }

        public DynamicLoader(string directory,
            string pattern = "*.Camera.dll")
        {
            // A missing directory logs and returns with no loaders and no resolve handler, leaving
            // m_directory null.
            if (!Directory.Exists(directory))
            {
                log.Info("Camera directory doesn't exist: {0}", directory);
                return;
            }
            m_directory = directory;
            // The handler is registered before any load, so dependencies that drivers need while
            // their types load can be found in this directory.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            foreach (var file in Directory.EnumerateFiles(directory, pattern))
            {
                try
                {
                    log.Info($"Loading assembly {file}");
                    // GetTypes throws ReflectionTypeLoadException when a type cannot load, and the
                    // catch below then skips the whole file.
                    var types = Assembly.LoadFile(file).GetTypes()
                        .Where(a => a.IsClass && !a.IsGenericType && typeof(IDriverDeviceLoader).IsAssignableFrom(a));
                    foreach (var type in types)
                    {
                        var properties = type.GetProperties(BindingFlags.Static | BindingFlags.Public)
                            .Where(a => a.Name.Equals(CAMERA_LOADER_NAME));
                        foreach (var prop in properties)
                        {
                            if (prop.Name == CAMERA_LOADER_NAME)
                            {
                                // GetValue(null) reads the static property. A value that is not a
                                // loader becomes null through the as-cast, and ?? false skips it.
                                var g = prop.GetValue(null) as IDriverDeviceLoader;
                                if (g?.IsInstalled ?? false)
                                {
                                    singletonGetters.Add(g);
                                    log.Info(
                                        $"Succesfully loaded camera driver {file} for {g.InstalledDriverVersion.FileName} FileVersion {g.InstalledDriverVersion.FileVersion}, ProductVersion {g.InstalledDriverVersion.ProductVersion}, Company {g.InstalledDriverVersion.CompanyName}, Product {g.InstalledDriverVersion.ProductName}");
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception for a file is logged as a warning, and the loop goes on with
                    // the next file.
                    log.Warn(e, $"Error loading camera driver {file}");
                }
            }
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // The display name is cut at the first comma, so "Foo.Driver, Culture=neutral"
                // becomes "Foo.Driver.dll".
                var name = args.Name.Split(',')[0] + ".dll";
                var path = Path.Combine(m_directory, name);
                // Returning null lets the runtime go on with its usual failure for that assembly.
                if (!File.Exists(path))
                    return null;
                return Assembly.LoadFile(path);
            }
            catch
            {
                return null;
            }
        }

        #endregion Public Constructors

        /// <summary>
        /// The directory of the program (TubeScan.exe); the UriBuilder and unescape steps turn
        /// CodeBase into a file path.
        /// </summary>
        private static string StandardCameraDir
        {
            get
            {
                var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                // uri.Path keeps escapes such as %20, which are turned back into characters before
                // the directory is taken.
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }
    }
}

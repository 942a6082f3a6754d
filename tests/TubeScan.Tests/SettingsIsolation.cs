using System;
using System.Collections.Generic;
using System.Linq;
using JalbeNix.ServiceRegistry;

namespace TubeScan.Tests
{
    /// <summary>
    /// Takes the settings other tests (and the start) left in the process-wide registry out while a
    /// test saves and loads its own, and puts them back afterwards.
    /// </summary>
    internal sealed class SettingsIsolation : IDisposable
    {
        private readonly List<ISettings> m_Others = ServiceExtensions.Settings.All.ToList();

        public SettingsIsolation()
        {
            m_Others.ForEach(ServiceExtensions.Settings.Remove);
        }

        public void Dispose()
        {
            foreach (var settings in ServiceExtensions.Settings.All.ToList())
                ServiceExtensions.Settings.Remove(settings);
            m_Others.ForEach(ServiceExtensions.Settings.Add);
        }

        /// <summary>
        /// Takes the storage and settings services a test (or the start) registered out again: with them,
        /// the settings later tests register would go through that settings service, which keeps a
        /// setting already registered under the same type.
        /// </summary>
        internal static void LeaveNoSettingsService()
        {
            var services = ServiceExtensions.Services;
            services.Unregister((IService)services[ServiceType.Settings]);
            services.Unregister((IService)services[ServiceType.Storage]);
        }
    }
}

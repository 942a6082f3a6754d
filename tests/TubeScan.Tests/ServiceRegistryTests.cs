/*
 * Tests the service registry and the settings collection. Service tests check lookup of one
 * service under several type names, and when ServiceCollection calls Initialize on services
 * registered before and after InitializeAll. Settings tests check that a change in a settings
 * object is reported at the job or system level given by its StoreIn attribute, along with the
 * property-change notifications the collection raises.
 */
using System.Collections.Generic;
using System.ComponentModel;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.NullServices;
using TubeContracts.IO;
using Xunit;

namespace TubeScan.Tests
{
    public class ServiceRegistryTests
    {
        [Fact]
        public void ServiceIsFoundUnderEachOfItsNames()
        {
            // The instance is not kept: constructing it is enough for it to be found in the global
            // registry under all six names below.
            new NullRollTicketSourceInfoService();

            foreach (var name in new[] { ServiceType.RollTicketSourceInfo, ServiceType.QLinkRollTicketSource, ServiceType.QLinkRollTicketSourceService, ServiceType.RollTicketSourceService, ServiceType.RollTicketSourceInfoService, ServiceType.Input })
            {
                Assert.IsType<NullRollTicketSourceInfoService>(ServiceExtensions.Services[name]);
            }
        }

        [Fact]
        public void InitializeAllRetriesServiceWhoseDependencyRegistersLater()
        {
            var registry = new ServiceCollection();
            // Dependent is registered ahead of the Dependency it reads, and both are in place
            // before InitializeAll runs.
            var dependent = new Dependent(registry);
            registry.Register(dependent);
            registry.Register(new Dependency());

            registry.InitializeAll();

            Assert.True(dependent.Initialized);
            Assert.True(registry.Initialized);
        }

        [Fact]
        public void ServiceRegisteredAfterInitializationIsInitializedAtOnce()
        {
            var registry = new ServiceCollection();
            // InitializeAll on an empty registry still marks it initialized, so any later Register
            // initializes the service immediately.
            registry.InitializeAll();
            var dependency = new Dependency();

            registry.Register(dependency);

            Assert.True(dependency.Initialized);
        }

        [Fact]
        public void ChangedSettingIsReportedByItsStoreLevel()
        {
            var settings = new SettingsCollection();
            var job = new JobSettings();
            var system = new SystemSettings();
            settings.Add(job);
            settings.Add(system);
            var changes = new List<string>();
            settings.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

            // JobSettings is stored at User level, so its change marks only the job level.
            job.Change();
            Assert.True(settings.IsModifiedJob);
            Assert.False(settings.IsModifiedSystem);

            system.Change();
            Assert.True(settings.IsModifiedSystem);
            // JobSettings lists only RollMap, yet a lookup under qLinkExperimental returns the
            // same object.
            Assert.Same(job, settings[SettingsType.RollMap]);
            Assert.Same(job, settings[SettingsType.qLinkExperimental]);
            // IsModified is raised once, on the first change, and not again when the system level
            // is changed afterwards.
            Assert.Equal(new[] { "IsModifiedJob", "IsModified", "IsModifiedSystem" }, changes);
        }

        [Fact]
        public void SettingStoredInBothMarksJobAndSystem()
        {
            var settings = new SettingsCollection();
            var both = new BothSettings();
            settings.Add(both);

            both.Change();

            Assert.True(settings.IsModifiedJob && settings.IsModifiedSystem);
        }

        private class Dependency : IInitializableService
        {
            public ServiceType ServiceType => ServiceType.Storage;
            public bool Initialized { get; private set; }
            public void Initialize() => Initialized = true;
        }

        private class Dependent : IInitializableService
        {
            private readonly ServiceCollection m_Registry;
            public Dependent(ServiceCollection registry) => m_Registry = registry;
            public ServiceType ServiceType => ServiceType.Order;
            public bool Initialized { get; private set; }

            public void Initialize()
            {
                // Dependency declares itself as Storage, so this lookup under StorageService
                // depends on the registry resolving that second name to the same service.
                Initialized = m_Registry[ServiceType.StorageService] is Dependency storage && storage.Initialized;
            }
        }

        private abstract class TestSettings : ISettings
        {
            public event PropertyChangedEventHandler PropertyChanged;
            public abstract IEnumerable<SettingsType> Types { get; }
            /// <summary>
            /// Raises a change of an arbitrary property; the collection reports it under level
            /// names, not "Value".
            /// </summary>
            public void Change() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
        }

        /// <summary>
        /// User maps to the job level, Machine to the system level, and Both marks both levels.
        /// </summary>
        [StoreIn(StoreIn.User)]
        private class JobSettings : TestSettings
        {
            public override IEnumerable<SettingsType> Types => new[] { SettingsType.RollMap };
        }

        [StoreIn(StoreIn.Both)]
        private class BothSettings : TestSettings
        {
            public override IEnumerable<SettingsType> Types => new[] { SettingsType.Environment };
        }

        [StoreIn(StoreIn.Machine)]
        private class SystemSettings : TestSettings
        {
            public override IEnumerable<SettingsType> Types => new[] { SettingsType.UI };
        }
    }
}

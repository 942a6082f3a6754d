using System;
using System.Collections.Generic;
using JalbeNix.ServiceRegistry;
using Moq;

namespace TubeScan.Tests
{
    /// <summary>
    /// Registers the services for a test and gives the registry back what it held before.
    /// </summary>
    internal sealed class RegisteredServices : IDisposable
    {
        private readonly List<IService> m_Added = new List<IService>();
        private readonly List<IService> m_Former = new List<IService>();

        public void Add(IService service)
        {
            if (ServiceExtensions.Services[service.ServiceType] is IService former)
                m_Former.Add(former);
            ServiceExtensions.Register(service);
            m_Added.Add(service);
        }

        /// <summary>
        /// Registers a mock as the service of the given type.
        /// </summary>
        public void Add<T>(Mock<T> mock, ServiceType type) where T : class
        {
            mock.As<IService>().Setup(m => m.ServiceType).Returns(type);
            Add((IService)mock.Object);
        }

        /// <summary>
        /// Creates a service that registers itself, keeping the one registered before it.
        /// </summary>
        public T Create<T>(ServiceType type, Func<T> create) where T : IService
        {
            if (ServiceExtensions.Services[type] is IService former)
                m_Former.Add(former);
            var service = create();
            m_Added.Add(service);
            return service;
        }

        public void Dispose()
        {
            m_Added.ForEach(ServiceExtensions.Services.Unregister);
            m_Former.ForEach(ServiceExtensions.Register);
        }
    }
}

/*
 * Base contract for services: each one reports its ServiceType.
 */
namespace JalbeNix.ServiceRegistry
{
    public interface IService
    {
        ServiceType ServiceType { get; }
    }
}

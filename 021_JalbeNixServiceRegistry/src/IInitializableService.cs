/*
 * Extends IService with an Initialize call and an Initialized flag to query.
 */
namespace JalbeNix.ServiceRegistry
{
    public interface IInitializableService : IService
    {
        bool Initialized { get; }

        void Initialize();
    }
}

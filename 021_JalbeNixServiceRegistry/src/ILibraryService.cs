/*
 * Initializable service that can also unload the libraries it manages.
 */
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry
{
    public interface ILibraryService : IInitializableService
    {
        void UnloadLibraries();
    }
}

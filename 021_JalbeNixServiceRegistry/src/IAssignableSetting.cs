/*
 * Contract for a setting that assigns its values from another object into a StoreIn destination.
 */
using TubeContracts.IO;

namespace JalbeNix.ServiceRegistry
{
    public interface IAssignableSetting
    {
        void AssignAs(object src, StoreIn destinationType);
    }
}

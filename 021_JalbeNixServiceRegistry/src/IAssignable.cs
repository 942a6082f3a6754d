/*
 * Declares one method that assigns from a source object for a given StoreIn kind.
 */
namespace JalbeNix.ServiceRegistry
{
    public interface IAssignable
    {
        void AssignAs(object src, StoreIn destinationType);
    }
}

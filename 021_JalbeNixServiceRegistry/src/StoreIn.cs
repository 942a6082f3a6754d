/*
 * Storage levels a configuration can belong to; None is 0 and so the default.
 */
namespace JalbeNix.ServiceRegistry
{
    public enum StoreIn
    {
        None,
        Roll,
        Order,
        Job,
        System
    }
}

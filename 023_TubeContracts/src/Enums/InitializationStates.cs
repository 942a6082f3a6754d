/*
 * Load-time initialization states, with Uninitialized at 0 and the rest counting upward.
 */
namespace TubeContracts.Enums
{
    public enum InitializationStates
    {
        Uninitialized = 0,
        InitializingAfterLoad,
        InitializedAfterLoad,
    }
}

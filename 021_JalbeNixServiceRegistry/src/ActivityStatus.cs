/*
 * Activity states; Store and RollRunning are aliases with the same values as Saving and Recording.
 */
namespace JalbeNix.ServiceRegistry
{
    public enum ActivityStatus
    {
        None = 0,
        Saving = 1,
        Recording = 2,

        // Other names callers use.
        Store = Saving,
        RollRunning = Recording
    }
}

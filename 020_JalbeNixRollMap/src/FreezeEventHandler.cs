/*
 * Delegate that reports whether something is now frozen or running.
 */
namespace JalbeNix.RollMap
{
    public delegate void FreezeEventHandler(bool isFrozen);
}

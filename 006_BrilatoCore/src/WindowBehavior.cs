namespace Brilato.Core
{
    /// <summary>
    /// Base of TubeScan's BUG_WindowBehavior, which adds nothing to it; no caller uses a member of either.
    /// </summary>
    public class WindowBehavior
    {
    }
}

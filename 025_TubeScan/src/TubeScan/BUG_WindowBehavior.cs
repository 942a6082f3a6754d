using Brilato.Core;
using Brilato.Core.Behaviors;

namespace TubeScan
{
    /// <summary>
    /// Adds nothing to WindowBehavior.
    /// </summary>
    class BUG_WindowBehavior : WindowBehavior
    {
    }
}

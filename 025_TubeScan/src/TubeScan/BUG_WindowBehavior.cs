/*
 * Subclasses WindowBehavior without adding or overriding any members.
 */
using Brilato.Core;

namespace TubeScan
{
    class BUG_WindowBehavior : WindowBehavior
    {
    }
}

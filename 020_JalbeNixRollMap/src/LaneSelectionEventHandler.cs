/*
 * Declares a callback signature for lane selection events that takes two integers.
 */
namespace JalbeNix.RollMap
{
    public delegate void LaneSelectionEventHandler(int selected, int unselected);
}

/*
 * Declares the callback for showing a live average buffer with its used columns and rows.
 */
using Native;

namespace TubeScan
{
    public delegate void ShowLiveAverageHandler
        (ExclusiveNativeBuffer aBuffer, int aColumnsInUse, int aRowsInUse);
}

/*
 * Declares two enums: fiStatisticEntry, whose member names pair a processing stage with one of its
 * sub-steps, and nqOrientationIndex, four directions numbered from zero.
 */
namespace Brilato.Core
{
    public enum fiStatisticEntry
    {
        fiSeMMSum,
        fiSeMMBlur,
        fiSeMMSplit,
        fiSeMMMinMax,
        fiSeMMErode,
        fiSeMMDilate,
        fiSeDDSum,
        fiSeDDCompare,
        fiSeDDMorph,
        fiSeDDLaneMask,
        fiSeDDBlobFilter,
        fiSeDDErrorAssign,
        fiSeProcessFilter_Total,
        fiSeProcessFilter_PostProcess,
        fiSeProcessImage_Total,
        fiSeProcessImage_BuildObjectsMap,
        fiSeProcessImage_ResetObjectsInfo,
        fiSeProcessImage_CollectObjectsInfo,
        fiSeProcessImage_ProcessBlobs,
        fiSeProcessImage_Sort
    }

    public enum nqOrientationIndex
    {
        /// <summary>
        /// LeftToRight is pinned to 0, so the members after it take 1, 2 and 3 in their declared
        /// order.
        /// </summary>
        LeftToRight = 0,
        TopDown,
        RightToLeft,
        BottomUp
    }
}

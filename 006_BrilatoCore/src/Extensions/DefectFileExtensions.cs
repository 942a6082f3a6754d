/*
 * Loads a defect file into a DefectsData instance, then reports which defect types it found and
 * how many distinct repeats carry defects. ParseRollMap clears the target, rewinds the file and
 * reads its entries in order. For each entry it moves the target's repeat position forward to the
 * entry's repeat number and skips reference entries. Other entries either add their whole defect
 * matrix or are expanded lane by lane from the waste lane mask. GetLaneDefectSize supplies each
 * lane's size from the medium and large lane masks.
 */
using System.Collections.Generic;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeSystem.Objects;
using NLog;
using static TubeRecorder.DefectFile.nqDefectFile;

namespace Brilato.Core.Extensions
{
    public static class DefectFileExtensions
    {
        /// <summary>
        /// On null input it logs, leaves defectCount at 0 and returns Undefined without touching
        /// the target. Otherwise the target is cleared first, so earlier contents never survive a
        /// parse.
        /// </summary>
        public static InspectionDefectType ParseRollMap(this TubeRecorder.DefectFile.nqDefectFile me,
            DefectsData aDefectsDataInstance, out int defectCount)
        {
            defectCount = 0;

            if (me == null || aDefectsDataInstance == null)
            {
                log.Error("Could not parse roll map due to object null reference");
                return InspectionDefectType.Undefined;
            }

            // A set, so several entries on the same repeat count once in defectCount.
            var importedDefectRepeats = new HashSet<ulong>();
            aDefectsDataInstance.Clear();
            var importedInspectionDefectTypes = InspectionDefectType.Undefined;

            // Reading always starts at the first entry, whatever an earlier read left behind.
            me.Rewind();
            ulong currentRepeatPosition = 0;
            while (me.ReadHeadersAndNext())
            {
                var newRepeatPosition = me.CurrentEntry.CurrentRepeatNumber;

                // Advances one step per repeat gap, e.g. current 2 and new 5 give three
                // increments. It runs before the reference check, so reference entries still move
                // the position. An entry whose repeat number is not above the current one adds no
                // step.
                while (currentRepeatPosition < newRepeatPosition)
                {
                    aDefectsDataInstance.IncrementCurrentPositionAndMaximum(true);
                    ++currentRepeatPosition;
                }

                // Reference entries move the position but add no defects and are not counted.
                if (me.CurrentEntry.IsReference)
                {
                    continue;
                }

                importedDefectRepeats.Add(newRepeatPosition);

                var entry = me.CurrentEntry;

                var defectMatrix = entry.DefectMatrix;

                if (entry.UseDefectMatrix)
                {
                    aDefectsDataInstance.AddDefects(defectMatrix, entry.CurrentEntryNumber);
                    importedInspectionDefectTypes |= defectMatrix.GetDefectTypes();
                }
                else
                {
                    var inspectionDefectType = entry.InspectionDefectType;
                    var currentDefectiveLane = entry.NumberOfDefectiveLanes;
                    var globalLaneIndex = 0;

                    var currentDefectiveLanes = 0;
                    var waste = defectMatrix.GetDefectMask().LaneMask;

                    // Scans the waste lane mask until NumberOfDefectiveLanes set bits are found.
                    // currentDefectiveLanes is the index among the defective lanes and selects
                    // CurrentLane. For example, with bits 1 and 4 set and a count of 2, lanes 1
                    // and 4 map to positions 0 and 1.
                    while (currentDefectiveLanes < currentDefectiveLane)
                    {
                        if (waste.IsSet(globalLaneIndex))
                        {
                            entry.CurrentLane.SelectIndexedPosition(currentDefectiveLanes);
                            var laneDefectSize = GetLaneDefectSize(entry.MediumDefectiveLanes, entry.LargeDefectiveLanes,
                                globalLaneIndex);

                            // Lane-level inspection defects are added only for Macro types.
                            // Feature defects below are added for every defective lane.
                            if (inspectionDefectType.HasFlag(InspectionDefectType.Macro))
                            {
                                aDefectsDataInstance.AddInspectionDefectOnCurrentPosition(inspectionDefectType,
                                    entry.CurrentLane.RealLaneNumber, (int) entry.CurrentEntryNumber,
                                    WasteState.Waste,
                                    laneDefectSize, defectMatrix, 0, true);
                            }

                            aDefectsDataInstance.AddFeatureDefects(inspectionDefectType, defectMatrix, (int) entry.CurrentEntryNumber, (int) entry.CurrentEntryNumber);

                            currentDefectiveLanes++;
                        }

                        globalLaneIndex++;
                    }

                    importedInspectionDefectTypes |= inspectionDefectType;
                }
            }

            defectCount = importedDefectRepeats.Count;
            log.Info($"DefectFile from path {me.FilePath} successfully parsed.");
            return importedInspectionDefectTypes;
        }

        /// <summary>
        /// Counts set bits in parallel. First it forms 2-bit counts, then 4-bit sums, then byte
        /// sums. The multiply adds all byte sums into the top byte. Example: 11 (1011b) becomes 6,
        /// then 3, then 0x03030303 &gt;&gt; 24 = 3.
        /// </summary>
        public static int GetSetBitsCount(int i) // i == 32-bit integer
        {
            i = i - ((i >> 1) & 0x55555555);
            i = (i & 0x33333333) + ((i >> 2) & 0x33333333);
            return (((i + (i >> 4)) & 0x0F0F0F0F) * 0x01010101) >> 24;
        }

        /// <summary>
        /// Small unless a mask has the lane's bit. Large wins when both medium and large are set.
        /// </summary>
        public static LaneDefectSize GetLaneDefectSize(LaneType mediumDefectiveLaneMask, LaneType largeDefectiveLaneMask, int defectiveLaneIndex)
        {
            var laneDefectSize = LaneDefectSize.Small;
            if (mediumDefectiveLaneMask.IsSet(defectiveLaneIndex))
            {
                laneDefectSize = LaneDefectSize.Medium;
            }

            if (largeDefectiveLaneMask.IsSet(defectiveLaneIndex))
            {
                laneDefectSize = LaneDefectSize.Large;
            }
            return laneDefectSize;
        }

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

    }
}

using Brilato.Core;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using Native;
using TubeContracts.Configuration;

namespace JalbeNix.AuxiliaryInspection
{
    /// <summary>
    /// The inspection zones of a repeat and what the inspection reads off them: the zone buffer
    /// (one int a cell: the image index in bits 5-7, the lane Index + 1 below), the lanes (first
    /// column and Index of each, with an end marker), the first row of each image (with the end),
    /// the lane of each column without the lane intersection margins and the per-lane defect
    /// history. Built by nqCalc.CalculateInspectionZones from the lanes of the repeat's snapshot,
    /// over the subsampled reference: in cells of the defect inspection grid for the coarse
    /// inspection, in pixels for the fine one.
    /// </summary>
    public class InspectionZonesInfo
    {
        public InspectionZonesInfo(IRepeatSettings repeatSettings, ExclusiveNativeBuffer inspectionZones)
        {
            var inspectionSettings = (IInspectionSettings)repeatSettings[SettingsType.Inspection];
            var rollSettings = (IRollSettings)repeatSettings[SettingsType.Roll];
            var lanes = ((ISnapshotLaneService)ServiceExtensions.Services[ServiceType.SnapshotLane]).SnapshotInspectionLanes;
            var reference = tsMemory.Instance.mReferenceClone;

            int gridX = 1, gridY = 1;
            if (inspectionSettings.UseCoarseInspection)
            {
                var defectSettings = (IDefectInspectionSetting)repeatSettings[SettingsType.Defect_inspection];
                gridX = defectSettings.GridX;
                gridY = defectSettings.GridY;
            }

            nqCalc.CalculateInspectionZones(inspectionZones, reference.RowsInUse / gridY, reference.ColumnsInUse / gridX,
                rollSettings.ImagesPerLane, gridX, lanes, out int leftMost, out int rightMost);

            InspectionZones = inspectionZones;
            LeftMost = leftMost;
            RightMost = rightMost;
            Lanes = nqCalc.lanes;
            Images = nqCalc.images;
            LanesColumn2IndexMask = nqCalc.lanesColumn2IndexMask;
            LaneDefects = nqCalc.laneDefects;
            if (inspectionSettings.RecurringDefectsDetectionEnabled)
            {
                RecurringDefects = new RecurringDefects(reference.ColumnsInUse, reference.RowsInUse,
                    inspectionSettings.RecurringDefectsGridSizeWidth, inspectionSettings.RecurringDefectsGridSizeHeight,
                    inspectionSettings.RecurringDefectsHistory, inspectionSettings.MinNoRecurringDefectsInHistory);
            }
        }

        public ExclusiveNativeBuffer InspectionZones { get; }

        /// <summary>[lane, 0] the first column of the lane, [lane, 1] its Index; the last row's first column ends the last lane.</summary>
        public int[,] Lanes { get; }

        /// <summary>The first row of each image of the repeat, then the rows in use.</summary>
        public int[] Images { get; }

        /// <summary>Lane Index + 1 of each column, 0 in the lane intersection margins and outside the lanes.</summary>
        public byte[] LanesColumn2IndexMask { get; }

        public LaneDefects LaneDefects { get; }

        /// <summary>The places of the repeat where defects recur; null while the detection is off.</summary>
        public RecurringDefects RecurringDefects { get; }

        /// <summary>The first and last column inside an enabled lane (-1 if none).</summary>
        public int LeftMost { get; }

        public int RightMost { get; }
    }
}

using System;
using System.Collections.Generic;
using Brilato.Core;
using JalbeNix.AuxiliaryInspection;
using JalbeNix.ServiceRegistry;
using Native;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.IO;

namespace CoarseInspection
{
    /// <summary>
    /// The buffers the coarse inspection works in, given by the program: the live grid-cell sums
    /// and their 3x3 average, the min/max references of the current reference and the inspection
    /// zones (all replaced when a new reference is taken, so read on each repeat).
    /// </summary>
    public interface ICoarseInspectionBuffers
    {
        ExclusiveNativeBufferGrRGBTuple LiveSums { get; }
        ExclusiveNativeBufferGrRGBTuple LiveAverage { get; }
        ExclusiveNativeBufferGrRGBTuple MinReference { get; }
        ExclusiveNativeBufferGrRGBTuple MaxReference { get; }
        InspectionZonesInfo ZoneInfo { get; }
    }

    /// <summary>
    /// The coarse (low resolution) inspection as a step of the inspection registry: the
    /// registered live repeat is summed per cell of the defect inspection grid, averaged over 3x3
    /// cells and compared against the min/max references of the reference; cells outside the band
    /// (enough of them within the search radius) are defects, counted per image and lane.
    /// </summary>
    public class CoarseInspection : IInspection
    {
        private readonly ICoarseInspectionBuffers m_Buffers;
        private readonly IStorageService m_StorageService;

        public CoarseInspection(ICoarseInspectionBuffers buffers, IStorageService storageService)
        {
            m_Buffers = buffers;
            m_StorageService = storageService;
        }

        /// <summary>Receives the red plane of the live average with its used columns and rows.</summary>
        public event Action<ExclusiveNativeBuffer, int, int> ShowLiveAverage = delegate { };

        /// <summary>The number of defective repeats still to be saved with all their images.</summary>
        public int EmergencySaveImages { get; set; }

        public InspectionDefectType DefectType => InspectionDefectType.CoarseInspection;

        public IInspectionStep Inspect(IRegisteredRepeat repeat, IExclusiveNativeBuffer resultMask)
        {
            var repeatSettings = repeat.RepeatSettings;
            var generalInspectionSettings = (IInspectionSettings)repeatSettings[SettingsType.Inspection];
            var inspectionSettings = (IDefectInspectionSetting)repeatSettings[SettingsType.DefectInspection];
            var defectViewSettings = (IDefectViewSettings)repeatSettings[SettingsType.DefectViewSettings];
            int regX = repeat.RegistrationInfo.RegX / generalInspectionSettings.SubsamplingHorizontal;
            int regY = repeat.RegistrationInfo.RegY / generalInspectionSettings.SubsamplingVertical;
            var live = (ExclusiveNativeBuffer)repeat.Snapshot;
            var mask = (ExclusiveNativeBuffer)resultMask;

            // The grid rows are images within the repeat and the columns are lane indexes.
            var inspectionResults = new int[8, 64];

            MinMaxCalculation.CalculateLiveAverageChannels(regX, regY, live, m_Buffers.LiveSums, inspectionSettings.GridX, inspectionSettings.GridY);
            nqMorph.AverageRawChannel(m_Buffers.LiveSums, m_Buffers.LiveAverage);

            if (defectViewSettings.ShowLiveAverageImage && defectViewSettings.NumberOfRepeatsToShowInLiveView == 1)
            {
                ShowLiveAverage(m_Buffers.LiveAverage.R, m_Buffers.LiveAverage.R.ColumnsInUse, m_Buffers.LiveAverage.R.RowsInUse);
            }

            // The grid is searched as one tile, tile 0, 0.
            bool defective = DefectDetection.CalculateDefectImageChannels(inspectionResults, mask, m_Buffers.LiveAverage, m_Buffers.ZoneInfo,
                m_Buffers.MinReference, m_Buffers.MaxReference, inspectionSettings.SearchRadius, inspectionSettings.DefectsInRadius, /*tile 0, 0*/ 1,
                inspectionSettings.GridX, inspectionSettings.GridY) > 0;

            var areas = new List<TypedInspectionRect>();
            if (defective)
            {
                // Each image of each lane with a defect cell is a defect area: the lane's columns
                // over the image's band of reference rows.
                var reference = repeatSettings.ReferenceImageInfo.CurrentSelection;
                int repeatLength = ((IRollSettings)repeatSettings[SettingsType.RollRecipe]).ImagesPerLane;
                double lineDistance = reference.RowsInUse / (double)repeatLength;
                foreach (var lane in repeatSettings.Lanes)
                {
                    for (int i = 0; i < repeatLength; i++)
                    {
                        if (inspectionResults[i, lane.Index] != 0)
                        {
                            areas.Add(new TypedInspectionRect
                            {
                                Rect = lane.GetRect((int)Math.Round(lineDistance * i), (int)Math.Round(lineDistance * (i + 1))),
                                DefectType = DefectType,
                                SubType = (uint)inspectionResults[i, lane.Index],
                                LaneImageMask = new LaneImageMask(1U << lane.Index, (byte)(1 << i))
                            });
                        }
                    }
                }

                if (EmergencySaveImages > 0)
                {
                    // Each defective repeat uses one emergency save until the counter reaches zero.
                    --EmergencySaveImages;
                    string path = nqUtilities.EmergencySaveImages(repeat.RepeatIndex, repeat.Line, false, regX, regY, inspectionSettings.GridX * inspectionSettings.GridY,
                        reference, mask, live, m_Buffers.LiveAverage, m_Buffers.MinReference, m_Buffers.MaxReference,
                        m_Buffers.ZoneInfo.InspectionZones, null, generalInspectionSettings.UseCoarseInspection, generalInspectionSettings.UseFineInspection);
                    m_StorageService.Backup(path, "DEFAULT_JOB");
                }
            }
            return new CoarseInspectionStep(defective, DefectType, areas);
        }

        /// <summary>The defect areas the coarse inspection found in one repeat.</summary>
        private class CoarseInspectionStep : IInspectionStep
        {
            private readonly List<TypedInspectionRect> m_Areas;

            public CoarseInspectionStep(bool isDefective, InspectionDefectType defectType, List<TypedInspectionRect> areas)
            {
                IsDefective = isDefective;
                DefectType = defectType;
                m_Areas = areas;
            }

            public bool IsDefective { get; }

            public InspectionDefectType DefectType { get; }

            public IEnumerable<TypedInspectionRect> GetTypedDefectAreas() => m_Areas;
        }
    }
}

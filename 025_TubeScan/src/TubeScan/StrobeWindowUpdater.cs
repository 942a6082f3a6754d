using System;
using JalbeNix.ServiceRegistry;
using Native;
using TubeContracts.Enums;

namespace TubeScan
{
    /// <summary>
    /// Updates the strobe (live) window. Live repeats are queued to the LiveWindowUpdater thread,
    /// which thins out defect-free frames; each view painted is handed over through the
    /// ViewSnapshotManager (the latest view) and ViewUpdated, with the waste and defect marks. A
    /// defect image from the defect queue or the roll map freezes the view on it; the next live
    /// repeat shown after Unfreeze replaces it.
    /// </summary>
    internal class StrobeWindowUpdater
    {
        private readonly LiveWindowUpdater m_LiveWindowUpdater = new LiveWindowUpdater();

        /// <summary>The latest view, for the window to read on its own thread.</summary>
        public ViewSnapshotManager ViewSnapshots { get; } = new ViewSnapshotManager();

        /// <summary>Raised with each view painted; the window shows it.</summary>
        public event Action<ViewSnapshot, WasteInfo> ViewUpdated;

        /// <summary>A defect image is shown; live repeats do not replace it.</summary>
        public bool Frozen { get; private set; }

        public void UpdateLiveImage(LiveWindowUpdateInfo updateInfo)
        {
            // The first repeat starts the painting thread.
            m_LiveWindowUpdater.Start(PaintLiveImage);
            m_LiveWindowUpdater.Add(updateInfo);
        }

        public void Unfreeze()
        {
            Frozen = false;
        }

        public void Stop()
        {
            m_LiveWindowUpdater.Stop();
            m_LiveWindowUpdater.Clear();
        }

        public void ShowDefectQueueImage(IInspectionResult result, WasteInfo wasteInfo, DefectSelectionAction action)
        {
            var repeat = result.RegisteredRepeat;
            Frozen = action != DefectSelectionAction.ResultViewAfterPosition;
            Show(ViewOf(repeat.Snapshot as ExclusiveNativeBuffer, repeat.RegistrationInfo.RegX, wasteInfo), wasteInfo);
        }

        public void ShowRollmapImage(ExclusiveNativeBuffer defectImage, ExclusiveNativeBuffer defectMaskImage, ExclusiveNativeBuffer reference, WasteInfo wasteInfo)
        {
            Frozen = true;
            // The defect image as the roll map's image thread drew it; its mask and reference
            // stay with the roll map's own views.
            Show(ViewOf(defectImage, 0, wasteInfo), wasteInfo);
        }

        private void PaintLiveImage(LiveWindowUpdateInfo updateInfo)
        {
            if (Frozen)
                return;
            var repeat = updateInfo.RegisteredRepeat;
            var result = updateInfo.InspectionWithMask;
            var wasteInfo = new WasteInfo
            {
                WasteMask = result.WasteMask,
                DisabledLanesMask = repeat.RepeatSettings.DisabledLanesMask,
                DefectAreas = result.TypedDefectAreas,
                RepeatConfig = repeat.RepeatSettings.RollTicket?.RepeatConfig,
                BoundingBox = result.DefectBoundingBox,
                RepeatIndex = repeat.RepeatIndex
            };
            Show(ViewOf(repeat.Snapshot as ExclusiveNativeBuffer, repeat.RegistrationInfo.RegX, wasteInfo), wasteInfo);
        }

        private static ViewSnapshot ViewOf(ExclusiveNativeBuffer image, int regX, WasteInfo wasteInfo)
        {
            return new ViewSnapshot
            {
                Snapshot = image,
                RegX = regX,
                Top = 0,
                Height = image?.RowsInUse ?? 0,
                DefectTop = wasteInfo.BoundingBox?.Top ?? 0
            };
        }

        private void Show(ViewSnapshot view, WasteInfo wasteInfo)
        {
            ViewSnapshots.Set(ref view);
            ViewUpdated?.Invoke(view, wasteInfo);
        }
    }
}

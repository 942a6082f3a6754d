/*
 * Holds the defect mask, defect and reference image buffers of one defect, and returns versions
 * cropped to the inspection lane boundaries when CropLanes is set.
 */
using JalbeNix.ServiceRegistry;
using System.Linq;
using Native;
using TubeContracts.Inspection;

namespace Brilato.Core
{
    public class DefectImageBuffers
    {
        protected DefectImageBuffers()
        {
        }

        public DefectImageBuffers(ExclusiveNativeBuffer aDefectMaskImageBuffer, ExclusiveNativeBuffer aDefectImageBuffer, ExclusiveNativeBuffer aReferenceImageBuffer)
        {
            DefectImage = aDefectImageBuffer;
            DefectMaskImage = aDefectMaskImageBuffer; 
            ReferenceImage = aReferenceImageBuffer;
        }

        public ExclusiveNativeBuffer DefectMaskImage { get; protected set; }

        public ExclusiveNativeBuffer DefectImage { get; protected set; }

        public ExclusiveNativeBuffer ReferenceImage { get; protected set; }

        public ExclusiveNativeBuffer CroppedDefectMask => GetCroppedBuffer(DefectMaskImage);
        public ExclusiveNativeBuffer CroppedDefectImage => GetCroppedBuffer(DefectImage);

		public ExclusiveNativeBuffer CroppedReferenceImage => GetCroppedBuffer(ReferenceImage);

        public ILane[] CropLanes { get; set; }

        private ExclusiveNativeBuffer GetCroppedBuffer(ExclusiveNativeBuffer full)
        {
			// With no lanes, or with a missing buffer, the full buffer is returned as is;
			// otherwise each call builds a new snapshot.
			if (CropLanes == null || CropLanes.Length == 0 || full == null)
				return full;
            var left = CropLanes.GetLeftInspectionLaneBoundary();
            var right = CropLanes.GetRightInspectionLaneBoundary();
            var result = full.CreateBasedSnapshot(0, full.RowsInUse, left);
            // The width runs from the left boundary to the right one, capped at the used columns.
            // For example, left 300, right 3800 and 4096 columns give 3500, while right 5000 gives
            // 3796.
            result.ColumnsInUse = System.Math.Min(full.ColumnsInUse, right) - left;
            return result;
        }

    }
}

using TubeContracts.Enums;
using TubeContracts.Inspection;

namespace Brilato.Core
{
    /// <summary>
    /// The defect size class of each lane of a repeat (indexed by the lane's Index), as the repeat
    /// inspection classifies it and the roll map writer reads it. (The classification from the
    /// blob filter or the coarse grid: LaneDefectSizeClassification.Classification.cs.)
    /// </summary>
    public partial class LaneDefectSizeClassification : ILaneDefectSizeClassification
    {
        /// <summary>As many lanes as a lane mask has bits.</summary>
        public LaneDefectSizeClassification() : this(32)
        {
        }

        public LaneDefectSizeClassification(int lanes)
        {
            Lanes = new LaneDefectSize[lanes];
        }

        public LaneDefectSize[] Lanes { get; }

        public LaneDefectSize GetLaneDefectSize(int lane) => Lanes[lane];
    }
}

using System.Collections.Generic;
using System.Drawing;
using TubeContracts.Inspection;

namespace TubeScan
{
    /// <summary>
    /// What the strobe window marks on a shown repeat: the wasted and disabled lanes, the defect
    /// areas with their bounding box, the repeat configuration and the repeat's index.
    /// </summary>
    public class WasteInfo : TubeContracts.Helpers.IWasteInfo
    {
        public uint WasteMask { get; set; }
        public uint DisabledLanesMask { get; set; }
        public IEnumerable<TypedInspectionRect> DefectAreas { get; set; }
        public IRepeatConfig RepeatConfig { get; set; }
        public Rectangle? BoundingBox { get; set; }
        public int RepeatIndex { get; set; }
    }
}

/*
 * Plain data for one reticle: its id, its parent's id, its location and the size of its processing
 * area. Clone copies every value, and since all properties are ints or a Point struct, the copy
 * shares no state with the original.
 */
using System.Drawing;
using TubeContracts.Inspection.Features.Measurement;

namespace Brilato.Core.DistanceMonitoring
{
    public class ReticleData : IReticleData
    {
        public int ParentId { get; set; }

        public int Id { get; set; }

        public Point Location { get; set; }

        public int ProcessingAreaWidth { get; set; }

        public int ProcessingAreaHeight { get; set; }

        public ReticleData Clone()
        {
            return new ReticleData()
            {
                ParentId = ParentId,
                Id = Id,
                Location = this.Location,
                ProcessingAreaWidth = ProcessingAreaWidth,
                ProcessingAreaHeight = ProcessingAreaHeight
            };
        }
    }
}

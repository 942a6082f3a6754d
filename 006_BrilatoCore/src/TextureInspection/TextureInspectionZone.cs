/*
 * Pairs a rectangular region of a reference buffer with a blob inspection set up over that same
 * region, exposing it for texture checks.
 */
using System.Drawing;
using Brilato.Core.ImageProcessing;
using Brilato.Core.Inspection;
using TubeContracts.Inspection.Buffers;

namespace Brilato.Core.TextureInspection
{
   public class TextureInspectionZone : EnhancedInspectionZoneBase
   {
      public TextureInspectionZone(IExclusiveNativeBuffer reference, Rectangle roi, WpfImage overlay = null)
         : base(reference, roi)
      {
         ZoneRectangle = roi;
         TextureInspection = new BlobInspection();
         // Initialized here with the same buffer, rectangle and optional overlay the zone
         // received.
         TextureInspection.Initialize(reference, null, roi, overlay);
      }

      public BlobInspection TextureInspection { get; private set; }
   }
}

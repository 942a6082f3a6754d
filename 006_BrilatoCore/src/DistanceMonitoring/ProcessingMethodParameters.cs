/*
 * Bundles the inputs a processing method receives for one live or reference pass: native reference
 * and live buffers, their upsampled image parts, orientation and partner flags, edge evaluation
 * mode and threshold, region of interest, search size, zone id and minimum registration quality.
 */
using Brilato.Core.ImageProcessing;
using TubeContracts.Enums;
using System.Drawing;
using TubeContracts.Inspection.Buffers;
using Image = Brilato.Core.ImageProcessing.Image;

namespace Brilato.Core.DistanceMonitoring {
  public struct ProcessingMethodParameters {
    public IExclusiveNativeBuffer ReferenceImage;
    public IExclusiveNativeBuffer LiveImage;
    public Image ReferenceImagePartUpsampled;
    public Image LiveImagePartUpsampled;
    public bool isVertical;
    public bool IsPartner;
    public GrayValueProfileEvaluationMode EdgeBasedEvaluationMode;
    public int EdgeBasedEdgeThreshold;
    public Rectangle Roi;
    public Size SearchSize;
    public int ZoneID;
    public double MinimumRegistrationQuality;
  }
}

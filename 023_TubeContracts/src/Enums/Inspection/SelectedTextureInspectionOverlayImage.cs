/*
 * Overlay image choices; Blur, Edge and Original alias Blurred, Edges and None.
 */
namespace TubeContracts.Enums.Inspection;

public enum SelectedTextureInspectionOverlayImage
{
    None,
    Blurred,
    FirstErosionOrDilation,
    SecondDilationOrErosion,
    Edges,
    Diff,
    Blur = Blurred,
    Edge = Edges,
    Original = None
}

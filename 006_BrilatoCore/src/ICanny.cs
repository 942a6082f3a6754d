/*
 * Declares two Canny edge routines over native buffers; one also takes two scratch buffers, and
 * both accept an offset defaulting to (0,0).
 */
using Native;
using System.Drawing;

namespace Brilato.Core {
  public interface ICanny {
    void AddDetectedCannyEdges(ExclusiveNativeBuffer aInputBuffer, ExclusiveNativeBuffer aEdgeImageByte, ExclusiveNativeBuffer tempBuf1, ExclusiveNativeBuffer tempBuf2, Point offset = default);

    void DetectCannyEdges(ExclusiveNativeBuffer aInputBuffer, ExclusiveNativeBuffer aEdgeImageByte, ExclusiveNativeBuffer aEdgeImageDWord, Point offset = default);
  }
}

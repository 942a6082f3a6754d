using Native;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration.Inspection;
using TubeRecorder;

namespace Brilato.Core {
  /// <summary>
  /// Extends IInspectionService with direct access to the native result buffers that the
  /// implementer owns. A service of the registry (the implementer registers itself as one).
  /// </summary>
  public interface IInspectionServiceExclNB : IInspectionService, IService {
    IErosionDilationSettings CurrentErosionDilationSettings { get; }
    ByteRingBuffer BlobResultsBuffer { get; }
    ExclusiveNativeBuffer ResultMask { get; }
    ExclusiveNativeBuffer ResultMaskRingBuffer { get; }
    ExclusiveNativeBuffer UpsampledResultMaskRingBuffer { get; }
  }
}

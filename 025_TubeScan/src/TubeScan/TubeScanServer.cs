using TubeSystem.Objects;

namespace TubeScan
{
    /// <summary>
    /// What the program serves to other parts: the presenter of the roll's defect data (the dynamic
    /// roll map window while it is open).
    /// </summary>
    public static class TubeScanServer
    {
        public static readonly nqDefectPresentersRegistrar DefectPresentersRegistrarInstance = new nqDefectPresentersRegistrar();
    }
}

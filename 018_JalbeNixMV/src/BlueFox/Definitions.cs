using JalbeNix.Vision.Contracts;

namespace JalbeNix.MV.BlueFox
{
    /// <summary>
    /// The setting values BlueFox cameras offer; the same for every camera.
    /// </summary>
    internal class Definitions : IDeviceDefinitions
    {
        public static Definitions Instance { get; } = new Definitions();
    }
}

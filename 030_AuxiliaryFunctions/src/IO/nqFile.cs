namespace AuxiliaryFunctions.IO
{
    /// <summary>
    /// Names of the files the program writes.
    /// </summary>
    public static partial class nqFile
    {
        /// <summary>Raw stream of one camera ({0}: the camera index), as the camera stream writer records it.</summary>
        public const string OutputSimulationStreamFileNamePattern = "CameraStream{0}.raw";
    }
}

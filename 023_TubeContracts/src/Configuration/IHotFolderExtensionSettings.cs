namespace TubeContracts.Configuration
{
    /// <summary>
    /// The settings of the hot-folder plug-in (HotFolder.TubeExtension).
    /// </summary>
    public interface IHotFolderExtensionSettings : JalbeNix.ServiceRegistry.ISettings
    {
    }
}

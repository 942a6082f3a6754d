namespace TubeContracts
{
    /// <summary>
    /// Settings types of the plug-ins, under the names they register with.
    /// </summary>
    public static class SettingsTypes
    {
        public const JalbeNix.ServiceRegistry.SettingsType HotFolderExtension = JalbeNix.ServiceRegistry.SettingsType.Hotfolder;
    }
}

namespace HotFolderExtension
{
    /// <summary>
    /// Whether and how the REST server of the extension is started.
    /// </summary>
    public enum CommunicationMode
    {
        Disabled,
        HTTP,
        HTTPS,
    }
}

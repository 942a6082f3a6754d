namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Handle of a window the MVVM service created for registered content.
    /// </summary>
    public class WindowHandle
    {
    }
}

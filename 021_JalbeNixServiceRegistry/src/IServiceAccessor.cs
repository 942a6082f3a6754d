namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Names the registry accessor in the generic lookup ServiceExtensions.Services&lt;IServiceAccessor&gt;(type).
    /// </summary>
    public interface IServiceAccessor
    {
    }
}

using JalbeNix.ServiceRegistry;

namespace TubeContracts.Infrastructure
{
    /// <summary>
    /// Logs every settings change and hands out per-repeat copies of the settings.
    /// </summary>
    public interface ISettingsLogger
    {
        ISettings GetSnapshot(SettingsType setting);
    }
}

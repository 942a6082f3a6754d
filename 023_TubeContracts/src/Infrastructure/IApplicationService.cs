/*
 * Application service that can exit and show the settings backup window.
 */
namespace TubeContracts.Infrastructure;

public interface IApplicationService : IInitializableService
{
    void Exit();

    void ShowSettingsBackupRestoreWindow();
}

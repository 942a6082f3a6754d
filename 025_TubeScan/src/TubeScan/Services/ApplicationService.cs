/*
 * Registers the application service with the service registry on construction and offers two
 * actions: exiting the program through the main form, and restoring a settings backup. A restore
 * shows a modal dialog, then launches UpdateTask.exe with the chosen archive folder, the config
 * folder and the current command line, and exits. If the launch throws, the error is shown and the
 * program keeps running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AuxiliaryFunctions.IO;
using Brilato.Core;
using JalbeNix.ServiceRegistry;
using TubeContracts.Infrastructure;
using TubeScan.Services.UI;

namespace TubeScan.Services
{
    class ApplicationService : IApplicationService
    {
        public bool Initialized
        {
            get { return true; }
        }

        public ServiceType ServiceType
        {
            get { return ServiceType.Application; }
        }

        public ApplicationService()
        {
            this.Register();
        }

        internal TubeScanMain TubeScanMainForm { get; set; }

        /// <summary>
        /// Sets the GotoOSOnExit flag before closing the main form, so TubeScanMainForm must be
        /// assigned before this is called.
        /// </summary>
        public void Exit()
        {
            tsProductionData.Instance.GotoOSOnExit = true;
            TubeScanMainForm.exitWindow_CloseProgram();
        }

        public void ShowSettingsBackupRestoreWindow()
        {
            var restoreWindow = new BackupRestoreWindow();

            // Execution is stopped until the user selects a backup from the dialog.
            if (restoreWindow.ShowDialog().Value)
            {
                var sourcePath = restoreWindow.SelectedBackupPath;

                try
                {
                    // Get source folder paths
                    var pathTubeScanConfigToCopyStartupObject = Path.Combine(Directories.PathConfigArchive, sourcePath);

                    // Call update process
                    var targetDirectory = Directories.PathConfig;
                    var commandLine = Environment.CommandLine;
                    // Each argument is wrapped in single quotes; -s is the archive folder, -t the
                    // config folder and -c this process's command line.
                    Process.Start("UpdateTask.exe", "-s '" + pathTubeScanConfigToCopyStartupObject + "' -t '" +
                                                    targetDirectory + "' -c '" + commandLine + "'");
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.ToString());
                    return;
                }

                // Give the console more time to launch
                Thread.Sleep(200);
                // Only reached when the updater started without an exception.
                Exit();
            }
        }

        public void Initialize()
        {
            // Nothing to do here
        }
    }
}

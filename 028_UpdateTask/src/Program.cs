/*
 * Waits for every running instance of a named process to exit, then passes a source and a target
 * directory to SettingsControl.UpdateConfig, and finally starts that process's executable again
 * from the current working directory. All settings come from command-line flags that are parsed
 * into static properties. Nothing is waited on, updated or restarted unless both directories
 * exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Utility.CommandLine;
using AuxiliaryFunctions.Configuration;

namespace UpdateTask
{
    class Program
    {
        /// <summary>
        /// These static properties are filled only by Arguments.Populate in Main, and stay null
        /// when a flag is not given.
        /// </summary>
        [Argument('p', "process", "The process to start")] static string ProcessName { get; set; }
        [Argument('s', "source", "The source directory")] static string SourceDirectory { get; set; }
        [Argument('t', "target", "The target directory")] static string TargetDirectory { get; set; }
        [Argument('c', "commandline", "The command line arguments")] static string CommandLine { get; set; }
        
        static void Main()
        {
            // Populate must run first, because every later step reads the attributed static
            // properties it fills from the process command line.
            Arguments.Populate(null, true);

            if (string.IsNullOrEmpty(ProcessName))
            {
                ProcessName = "TubeScan";
            }
            
            Console.WriteLine("ProcessName: " + ProcessName);
            Console.WriteLine("SourceDirectory: " + SourceDirectory);
            Console.WriteLine("TargetDirectory: " + TargetDirectory);
            Console.WriteLine("TubeScan arguments: " + CommandLine);
            
            // The list of running processes is taken once, before the update, so instances started
            // after this point are never waited on.
            var processFileNames = Process.GetProcessesByName(ProcessName);
            Console.WriteLine("Current Directory: " + Directory.GetCurrentDirectory());

            // The path comes from the working directory rather than the target directory; for
            // example, ProcessName "Foo" in C:\app gives C:\app\Foo.exe.
            var startInfo = new ProcessStartInfo()
            {
                FileName = Path.Combine(Directory.GetCurrentDirectory(), String.Format("{0}.exe", ProcessName)),
                Arguments = CommandLine
            };

            // When the check fails, the program ends after printing its settings.
            if(DoUpdate())
            {
                if (processFileNames != null && processFileNames.Length > 0)
                {
                    bool processExited = false;
                    // Each pass starts from true and ANDs in every process's HasExited, so a
                    // single live process keeps the loop going; there is no timeout.
                    while (processExited == false)
                    {
                        Thread.Sleep(500);
                        processExited = true;
                        foreach (var processFileName in processFileNames)
                        {
                            processExited &= processFileName.HasExited == true;
                        }
                    }
                }
                
                Console.WriteLine("No (more) TubeScan processes running....");

                Console.WriteLine(String.Format("Start copying {0} => {1}....", SourceDirectory, TargetDirectory));

                // This runs only after every process in the snapshot has exited.
                SettingsControl.UpdateConfig(SourceDirectory, TargetDirectory);
                Console.WriteLine("Update process finished successfully.");

                Thread.Sleep(200);
                // A missing executable only prints a message, even though the update has already
                // been reported as finished.
                if (File.Exists(startInfo.FileName))
                {
                    Console.WriteLine(String.Format("Starting {0}...", startInfo.FileName));
                    var process = Process.Start(startInfo);
                    // Polls every 300 ms until the started process reports that it is responding
                    // or has exited (Mono never reports a process as responding).
                    while (process.HasExited == false && process.Responding == false)
                    {
                        Thread.Sleep(300);
                        process.Refresh();
                    }
                    Console.WriteLine(String.Format("{0} running.", startInfo.FileName));
                }
                else
                {
                    Console.WriteLine(String.Format("Could not find {0}...", startInfo.FileName));
                }
            }
        }

        /// <summary>
        /// This returns true only when SourceDirectory is non-empty and both directories exist.
        /// Directory.Exists returns false for a null or empty path, so a missing target flag also
        /// yields false.
        /// </summary>
        static bool DoUpdate()
        {
            bool doUpdate = false;

            doUpdate |= (string.IsNullOrEmpty(SourceDirectory) == false && string.IsNullOrEmpty(SourceDirectory) == false && Directory.Exists(SourceDirectory) == true && Directory.Exists(TargetDirectory) == true);

            return doUpdate;
        }
    }
}

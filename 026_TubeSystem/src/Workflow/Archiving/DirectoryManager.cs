using System.IO;

namespace TubeSystem.Workflow.Archiving
{
    /// <summary>
    /// The folder operations of the archiver strategies, on the file system.
    /// </summary>
    public class DirectoryManager : IDirectoryManager
    {
        /// <summary>
        /// Copies the folder with its files and subfolders; files already at dest are overwritten.
        /// </summary>
        public void Copy(string source, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
            foreach (var directory in Directory.GetDirectories(source))
                Copy(directory, Path.Combine(dest, Path.GetFileName(directory)));
        }

        public void Delete(string directory)
        {
            Directory.Delete(directory, true);
        }

        public bool Exists(string directory)
        {
            return Directory.Exists(directory);
        }
    }
}

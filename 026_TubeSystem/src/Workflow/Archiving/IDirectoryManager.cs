namespace TubeSystem.Workflow.Archiving
{
    /// <summary>
    /// IDirectoryManager interface.
    /// </summary>
    public interface IDirectoryManager
    {
        /// <summary>
        /// Copy a directory.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dest"></param>
        void Copy(string source, string dest);

        /// <summary>
        /// Delete a directory.
        /// </summary>
        /// <param name="directory"></param>
        void Delete(string directory);

        /// <summary>
        /// Test if a directory exists.
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        bool Exists(string directory);
    }
}

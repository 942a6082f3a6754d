namespace AuxiliaryFunctions.IO
{
    /// <summary>
    /// The older names of the program's folders; each stands for a folder of Directories.
    /// </summary>
    public static class nqDirectory
    {
        /// <summary>The folder the program's assembly was loaded from.</summary>
        public static string AssemblyDirectory => Directories.PathAssembly;
    }
}

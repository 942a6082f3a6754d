using System.IO;

namespace AuxiliaryFunctions.IO
{
    public static partial class Directories
    {
        /// <summary>The folder the program's assembly was loaded from (no trailing separator).</summary>
        public static readonly string PathAssembly = Path.GetDirectoryName(typeof(Directories).Assembly.Location);
    }
}

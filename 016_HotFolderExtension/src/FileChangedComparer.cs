using System;
using System.Collections.Generic;
using System.IO;

namespace HotFolderExtension
{
    /// <summary>
    /// Treats two FileInfo objects as equal when directory, name and last write time (UTC) all
    /// match.
    /// </summary>
    internal class FileChangedComparer : IEqualityComparer<FileInfo>
    {
        public bool Equals(FileInfo f1, FileInfo f2)
        {
            
            //Check whether both compared objects are null.
            if (f1 == null && f2 == null)
                return true;

            //Check whether any of the compared objects is null.
            if (f1 == null || f2 == null)
                return false;

            //Check whether the file's properties are equal.
            return f1.LastWriteTimeUtc.Equals(f2.LastWriteTimeUtc) && f1.DirectoryName.Equals(f2.DirectoryName) && f1.Name.Equals(f2.Name);

        }

        // If Equals() returns true for a pair of objects 
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(FileInfo obj)
        {
            // Hashes only the name, which is consistent with Equals because equal files always
            // share a name.
            return obj.Name.GetHashCode();
        }
    }
}

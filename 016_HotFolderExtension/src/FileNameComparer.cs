using System;
using System.Collections.Generic;
using System.IO;

namespace HotFolderExtension
{
    /// <summary>
    /// Treats two FileInfo objects as equal by file name alone; the directory is ignored.
    /// </summary>
    internal class FileNameComparer : IEqualityComparer<FileInfo>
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
            return f1.Name.Equals(f2.Name);

        }

        // If Equals() returns true for a pair of objects 
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(FileInfo obj)
        {
            // Hashes the name, as Equals compares only the name.
            return obj.Name.GetHashCode();
        }
    }
}

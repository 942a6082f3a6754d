/*
 * Builds a System.Version from the four file-version parts of a FileVersionInfo, so parts 1, 2, 3
 * and 4 give 1.2.3.4.
 */
using System.Diagnostics;

namespace JalbeNix.Vision.Extensions
{
    public static class FileVersionInfoExtension
    {
        public static System.Version ToVersion(this FileVersionInfo fvi)
        {
            return new System.Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
        }
    }

}

using System;
using System.IO;
using TubeContracts.QLink;

namespace TubeSystem.Workflow.Archiving
{
    /// <summary>
    /// Hands out the strategy that archives a roll in the given mode.
    /// </summary>
    public static class ArchiverStrategyFactory
    {
        public static IArchiverStrategy CreateArchiverStrategy(ArchivingMode mode)
        {
            switch (mode)
            {
                case ArchivingMode.Export:
                    return new ExportArchiverStrategy(new DirectoryManager());
                default:
                    throw new NotSupportedException($"No archiver strategy for {mode}.");
            }
        }
    }

    /// <summary>
    /// Export: the roll folder (with the ticket backed up in it) is copied into the destination
    /// folder; the roll stays where it is.
    /// </summary>
    public class ExportArchiverStrategy : IArchiverStrategy
    {
        private readonly IDirectoryManager m_Directories;

        public ExportArchiverStrategy(IDirectoryManager directories)
        {
            m_Directories = directories;
        }

        public bool CanArchive(IRollTicket roll, string destDirectory)
        {
            return m_Directories.Exists(roll.AbsoluteDirectory) && m_Directories.Exists(destDirectory);
        }

        public bool Archive(IRollTicket roll, string destDirectory)
        {
            if (!CanArchive(roll, destDirectory))
                return false;
            m_Directories.Copy(roll.AbsoluteDirectory, Path.Combine(destDirectory, Path.GetFileName(roll.AbsoluteDirectory.TrimEnd(Path.DirectorySeparatorChar))));
            return true;
        }
    }
}

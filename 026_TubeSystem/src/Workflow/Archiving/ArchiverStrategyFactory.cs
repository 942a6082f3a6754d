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
                // Archive and "Move" both take the roll folder out of the orders into the archive;
                // they differ in where the archiver puts the ticket (TicketArchiver.Archive).
                case ArchivingMode.Move:
                case ArchivingMode.Enqueue:
                    return new MoveArchiverStrategy(new DirectoryManager());
                case ArchivingMode.Delete:
                    return new DeleteArchiverStrategy(new DirectoryManager());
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
        protected readonly IDirectoryManager m_Directories;

        public ExportArchiverStrategy(IDirectoryManager directories)
        {
            m_Directories = directories;
        }

        public bool CanArchive(IRollTicket roll, string destDirectory)
        {
            return m_Directories.Exists(roll.AbsoluteDirectory) && m_Directories.Exists(destDirectory);
        }

        public virtual bool Archive(IRollTicket roll, string destDirectory)
        {
            if (!CanArchive(roll, destDirectory))
                return false;
            m_Directories.Copy(roll.AbsoluteDirectory, Path.Combine(destDirectory, Path.GetFileName(roll.AbsoluteDirectory.TrimEnd(Path.DirectorySeparatorChar))));
            return true;
        }
    }

    /// <summary>
    /// Move ("Archive") and Enqueue ("Move"): the roll folder goes into the archive under its order
    /// folder (archive\order\roll, the layout of the orders folder) and leaves the orders.
    /// </summary>
    public class MoveArchiverStrategy : ExportArchiverStrategy
    {
        public MoveArchiverStrategy(IDirectoryManager directories) : base(directories)
        {
        }

        public override bool Archive(IRollTicket roll, string destDirectory)
        {
            if (!CanArchive(roll, destDirectory))
                return false;
            var rollDirectory = roll.AbsoluteDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var orderDirectory = Path.GetFileName(Path.GetDirectoryName(rollDirectory));
            m_Directories.Copy(rollDirectory, Path.Combine(destDirectory, orderDirectory, Path.GetFileName(rollDirectory)));
            m_Directories.Delete(rollDirectory);
            return true;
        }
    }

    /// <summary>
    /// Delete: the roll folder is deleted; nothing goes to the destination.
    /// </summary>
    public class DeleteArchiverStrategy : IArchiverStrategy
    {
        private readonly IDirectoryManager m_Directories;

        public DeleteArchiverStrategy(IDirectoryManager directories)
        {
            m_Directories = directories;
        }

        public bool CanArchive(IRollTicket roll, string destDirectory)
        {
            return m_Directories.Exists(roll.AbsoluteDirectory);
        }

        public bool Archive(IRollTicket roll, string destDirectory)
        {
            if (!CanArchive(roll, destDirectory))
                return false;
            m_Directories.Delete(roll.AbsoluteDirectory);
            return true;
        }
    }
}

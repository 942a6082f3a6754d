using TubeContracts.QLink;

namespace TubeSystem.Workflow.Archiving
{
    /// <summary>
    /// ArchiverStrategy interface.
    /// </summary>
    public interface IArchiverStrategy
    {
        /// <summary>
        /// Test if the provided roll can be archived to the provided directory.
        /// </summary>
        /// <param name="roll"></param>
        /// <param name="destDirectory"></param>
        /// <returns></returns>
        bool CanArchive(IRollTicket roll, string destDirectory);

        /// <summary>
        /// Archive a roll to the provided directory.
        /// </summary>
        /// <param name="roll"></param>
        /// <param name="destDirectory"></param>
        /// <returns></returns>
        bool Archive(IRollTicket roll, string destDirectory);
    }
}

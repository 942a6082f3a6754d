using System;
using TubeSystem.Objects.Orders;

namespace TubeSystem.Workflow.Archiving
{
    /// <summary>
    /// Archiver interface.
    /// </summary>
    public interface IArchiverContext
    {
        /// <summary>
        /// Archive a roll based on the global settings at the time of its creation.
        /// </summary>
        /// <param name="roll"></param>
        /// <returns>True if the role was successfully archived.</returns>
        bool Archive(RollTicket roll);

        /// <summary>
        /// Test if a roll can be archived with the current settings.
        /// This method calculates reason if necessary and checks if any configuration is set.
        /// Then it calls <see cref="IArchiverStrategy.CanArchive"/> see that documentation.
        /// </summary>
        /// <param name="roll"></param>
        /// <param name="checkDate">Check preParedDate and erroDate if true.
        /// Note that parameter has no meaning for the <see cref="ArchivingMode.Enqueue"/> Mode.
        /// Check will not be performed and roll can always be moved.</param>
        /// <returns>True iff archiving would be successful with the current configuration.</returns>
        bool CanArchive(RollTicket roll, bool checkDate = true);

        /// <summary>
        /// Get the archiver preParedDate, errorDate and archivingMode information.
        /// </summary>
        /// <param name="roll"></param>
        /// <returns>(prepareDate, errorDate, mode)</returns>
        (TimeSpan?, TimeSpan?, ArchivingMode) GetArchivingInfo(RollTicket roll);
    }
}

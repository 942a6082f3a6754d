using System;
using TubeContracts;
using TubeContracts.Enums.QLink;
using TubeContracts.QLink;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Roll Management Service
    /// </summary>
    public interface IQLinkRollManagementService
    {
        /// <summary>
        /// Gets the service type
        /// </summary>
        ServiceType ServiceType { get; }
        /// <summary>
        /// Event raised when the Eagle view wants to load a roll.
        /// This works for both showing a roll and also setting an editable roll
        /// for editing in the editor UI.
        /// The string parameter is the roll id of the roll that will be loaded
        /// </summary>
        event Action<string> LoadRoll;
        /// <summary>
        /// Shows a window with information in it for renaming the roll
        /// </summary>
        /// <param name="show">Whether to show the window or not</param>
        /// <param name="rollInfo">The roll info to use as the parent</param>
        /// <param name="flags">The information to display/edit in the window</param>
        void RenameRoll(bool show, IRollInfoInput rollInfo, QLinkRollInfoSelectionFlags flags);
        /// <summary>
        /// Shows a window for a user to select a roll ID
        /// </summary>
        void GetRollID();
    }
}

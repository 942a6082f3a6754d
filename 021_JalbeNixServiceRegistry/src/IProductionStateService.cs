using System;
using TubeContracts.QLink.Production;
namespace JalbeNix.ServiceRegistry {
    /// <summary>
    /// Production State Service
    /// </summary>
    public interface IProductionStateService {
        /// <summary>
        /// Event raised when the state of production changes
        /// </summary>
        event Action<IProductionState> StateChanged;
        /// <summary>
        /// Gets whether the feature is enabled.
        /// </summary>
        bool IsEnabled { get; }
        /// <summary>
        /// Gets whether the system is in production
        /// </summary>
        bool IsInProduction { get; }
        /// <summary>
        /// Gets the current state of production
        /// </summary>
        IProductionState CurrentState { get; }
        /// <summary>
        /// Changes the current state. Will enter into production if currently
        /// not in production else will exit.
        /// </summary>
        /// <returns>True if the state was handled</returns>
        bool ChangeState();
    }
}

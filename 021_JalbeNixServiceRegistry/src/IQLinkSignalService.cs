/*
 * Tracks QLink signals by double position: it finds the next one, tests presence, skips a
 * position, logs and clears.
 */
using System;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Signals;

namespace JalbeNix.ServiceRegistry
{
    public interface IQLinkSignalService
    {
        event Action ClearSignalsRequested;

        event Action<IQLinkSignal[], int, IRepeatConfig> SignalsCreatedAfterSync;

        void Clear();

        IQLinkSignal FindNextSignal(double position);

        bool HasSignal(double position);

        void LogSignals();

        void Skip(double defectPosition);
    }
}

/*
 * Initializable service that reports measured lane positions, a state and an integer fault code.
 */
using System;
using TubeContracts.Imaging;
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry
{
    public interface IMeasuredLanesService : IInitializableService
    {
        double[] GetLanes();

        LaneServiceState State { get; }

        int Fault { get; }

        void TriggerStartRequest(bool start);

        void SetTrimKnifes(bool useTrimKnives);

        event Action ReferenceImageRequested;
    }
}

/*
 * Service that queues actions for asynchronous execution; enqueueing and stopping report success
 * as bool.
 */
using System;
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry
{
    public interface IAsyncEventQueueService : IService
    {
        bool Enqueue(Action action);

        bool EnqueueWait(Action action);

        bool Stop();
    }
}

using System;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// A QLink-Connect request that cannot be carried out in the current state (wrong order,
    /// production running, unknown roll, ...); the message tells the caller why.
    /// </summary>
    public class QLinkConnectException : Exception
    {
        public QLinkConnectException(string message) : base(message)
        {
        }
    }
}

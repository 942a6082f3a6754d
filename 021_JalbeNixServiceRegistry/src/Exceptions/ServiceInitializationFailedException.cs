/*
 * Exception that carries only a message; it has no constructor that takes an inner exception.
 */
using System;

namespace JalbeNix.ServiceRegistry.Exceptions
{
    public class ServiceInitializationFailedException : Exception
    {
        public ServiceInitializationFailedException(string message)
            : base(message)
        {
        }
    }
}

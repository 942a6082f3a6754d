/*
 * An Exception subclass that adds nothing beyond passing its message to the base constructor.
 */
namespace Brilato.Core.Exceptions
{
    using System;

    public class InvalidReferenceProfileException : Exception
    {
        public InvalidReferenceProfileException(string message)
            : base(message)
        {
        }
    }
}

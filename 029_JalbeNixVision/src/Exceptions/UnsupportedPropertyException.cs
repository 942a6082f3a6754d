/*
 * Exception for an unsupported property, constructible with or without a message.
 */
using System;

namespace JalbeNix.Vision.Exceptions
{
    public class UnsupportedPropertyException : Exception
    {
        public UnsupportedPropertyException() : base() { }
        public UnsupportedPropertyException(string message) : base(message) { }
    }
}

/*
 * Exception that carries only a message, passed straight to ApplicationException.
 */
using System;




namespace Brilato.Core
{
    public class TimerStartException : ApplicationException
    {
        public TimerStartException(string message)
            : base(message)
        {
        }
    }


}

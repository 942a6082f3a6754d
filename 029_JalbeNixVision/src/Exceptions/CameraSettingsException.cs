/*
 * Exception for camera settings problems, carrying only a message.
 */
using System;

namespace JalbeNix.Vision.Exceptions
{
    public class CameraSettingsException : Exception
    {
        public CameraSettingsException(string message) : base(message)
        {
        }
    }
}

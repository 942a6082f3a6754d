using System;

namespace TubeContracts.Hardware
{
    /// <summary>
    /// A stretch of the web the cameras lost (no grab, giant grab): when, at what speed, and why.
    /// </summary>
    public struct EmergencyError
    {
        public enum ErrorType
        {
            Active,
            NoGrab,
            GiantGrab,
        }

        public ErrorType Type;
        public DateTime Start;
        public DateTime Stop;
        public double CurrentSpeed_MperS;
        public string ErrorMessage;

        public TimeSpan Duration => Stop.Subtract(Start);

        /// <summary>The web length that passed uninspected.</summary>
        public double LostMeters => CurrentSpeed_MperS * Duration.TotalSeconds;
    }
}

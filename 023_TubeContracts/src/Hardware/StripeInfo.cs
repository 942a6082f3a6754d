using System;

namespace TubeContracts.Hardware
{
    /// <summary>
    /// One event the camera reported for a stripe (machine stop, emergency error, ...); Data holds
    /// what belongs to it, and Processed marks it as handled.
    /// </summary>
    public class StripeInfo
    {
        public StripeInfoType InfoType { get; set; }

        public object Data { get; set; }

        public bool Processed { get; set; }
    }

    /// <summary>
    /// Camera stripe at which a camera event (stop, start, pause, resume) happened.
    /// </summary>
    public class CameraStripeEventArgs : EventArgs
    {
        public CameraStripeEventArgs(CameraStripeInfo stripe)
        {
            Stripe = stripe;
        }

        public CameraStripeInfo Stripe { get; }
    }
}

/*
 * Sets and resets output pins given as IOPins bit masks. The three-argument SetIO picks the level
 * explicitly, and IOChanged hands an IOPins value to its handlers.
 */
namespace TubeContracts.Hardware
{
    using System;
    using TubeContracts.Configuration;

    public interface IIOControl
    {
        event Action<IOPins> IOChanged;

        void Refresh(bool force = false);

        void SetIO(IOPins mask, bool sendIfChanged = false);

        void SetIO(IOPins mask, bool high, bool sendIfChanged);

        void ResetIO(IOPins mask, bool sendIfChanged = false);

        void SetPhysicalStripeHeight(int stripeHeightInEncoderPulses);

        void ClearController();
    }
}

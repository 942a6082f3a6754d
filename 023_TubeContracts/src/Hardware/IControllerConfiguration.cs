/*
 * Calls that configure the controller: encoder direction, bidirectional, CP and EV modes, encoder
 * multiplier, time registers and triggers. SetSoftwareTrigger returns a double and SetStripeHeight
 * an int, unlike the other setters.
 */
using System;
using JalbeNix.Controller.Contracts;

namespace TubeContracts.Hardware;

public interface IControllerConfiguration
{
    ITimingsCalculator TimingsCalculator { get; }

    void SetEncoderDirection(bool forward);
    void SetBidirectionalMode(bool bidi);
    void SetCPMode(bool cp);
    void SetEVMode(bool ev);
    void SetEncoderMultiplier(int multiplier);
    void SetDuration(TimeRegister adress, bool eagleView, TimeSpan duration);
    double SetSoftwareTrigger(double frequency);
    void SetGlobalTrigger(bool enabled);
    int SetStripeHeight(int encoderPulses);
    void SendTestData(byte d1, byte d2);
    void StopController();
}

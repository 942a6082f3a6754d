// Stand-in for the I/O controller board (FPGA with the digital outputs, encoder and trigger
// inputs) that the program drives through IIOControlService. No board is attached here: the
// outputs are kept in memory and IOChanged reports them, the controller commands go nowhere.
using System;
using JalbeNix.Controller.Contracts;
using JalbeNix.ServiceRegistry;
using TubeContracts.Hardware;

namespace JalbeNix.Controller
{
    public class IOControlService : IIOControlService, IService
    {
        private IOPins m_Pins;
        private IOPins m_ClearIgnoreMask;

        public IOControlService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.IOControl;

        public event Action<IOPins> IOChanged = p => { };

        public event Action<bool> TriggerDisabledChanged = d => { };

        /// <summary>Outputs as last set.</summary>
        public IOPins Pins => m_Pins;

        public ITimingsCalculator TimingsCalculator => null;

        public void Refresh(bool force = false)
        {
            if (force)
            {
                IOChanged(m_Pins);
            }
        }

        public void SetIO(IOPins mask, bool sendIfChanged = false) => SetIO(mask, true, sendIfChanged);

        public void SetIO(IOPins mask, bool high, bool sendIfChanged)
        {
            IOPins pins = high ? m_Pins | mask : m_Pins & ~mask;
            if (pins != m_Pins)
            {
                m_Pins = pins;
                IOChanged(m_Pins);
            }
        }

        public void ResetIO(IOPins mask, bool sendIfChanged = false) => SetIO(mask, false, sendIfChanged);

        public void ClearIO() => SetIO(~m_ClearIgnoreMask, false, true);

        public void SetClearIOIgnoreMask(IOPins pins) => m_ClearIgnoreMask = pins;

        public void SetController(ICachedFPGACommunication controller) { }
        public void SetEncoderDirection(bool forward) { }
        public void SetBidirectionalMode(bool bidi) { }
        public void SetCPMode(bool cp) { }
        public void SetEVMode(bool ev) { }
        public void SetEncoderMultiplier(int multiplier) { }
        public void SetDuration(TimeRegister adress, bool eagleView, TimeSpan duration) { }
        public double SetSoftwareTrigger(double frequency) => frequency;
        public void SetGlobalTrigger(bool enabled) => TriggerDisabledChanged(!enabled);
        public int SetStripeHeight(int encoderPulses) => encoderPulses;
        public void SendTestData(byte d1, byte d2) { }
        public void StopController() { }
    }
}

/*
 * Keeps an in-memory IO expander payload, lets callers set or clear pin bits in it, and writes it
 * over I2C when it has changed or when a send is forced. Byte 0 carries a stripe-height value and
 * the bytes after it carry pin bits. Only byte 1 is reported as the current IOPins, which raises
 * IOChanged and logs on each change. Payload edits and writes are serialised on m_lock, and the
 * instance registers itself as a service when it is constructed.
 */
using System;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using TubeContracts.Hardware;

namespace JalbeNix.CameraLogic.I2c
{
    public class I2cIOControl : IIOControl, IService
    {
        private II2C m_i2c;
        private object m_lock = new object();
        /// <summary>
        /// Holds payloadBytes pin bytes plus the leading stripe-height byte, so the default gives
        /// two bytes.
        /// </summary>
        private readonly byte[] m_payload;
        /// <summary>
        /// Copy of the payload after the last SendData, compared against to skip writes when
        /// nothing changed.
        /// </summary>
        private readonly byte[] m_lastPayload;
        private IOPins m_currentPins;
        public ServiceType ServiceType => ServiceType.IoControlBoard;

        public event Action<IOPins> IOChanged = c => { };

        public I2cIOControl(II2C i2c, int payloadBytes = 1)
        {
            m_payload = new byte[payloadBytes + 1];

            m_lastPayload = new byte[payloadBytes + 1];
            m_i2c = i2c;

            this.Unregister();
            this.Register();
        }

        public void ClearController()
        {
            lock (m_lock)
            {
                for (var x = 0; x < m_lastPayload.Length; x++)
                {
                    m_lastPayload[x] = 0;
                    m_payload[x] = 0;
                }

                // Written unconditionally, so the device is zeroed even when the cached payload
                // was already zero.
                m_i2c.Write(m_lastPayload);

                CurrentPins = (IOPins)m_lastPayload[1];
            }
        }

        public void SetPhysicalStripeHeight(int stripeHeightInEncoderPulses)
        {
            // Heights below 3 become 1 and larger ones drop by 2, so 10 pulses gives 8. The
            // refresh is forced because the change check ignores byte 0.
            m_payload[0] = (byte) (stripeHeightInEncoderPulses < 3 ? 1 : stripeHeightInEncoderPulses - 2);
            Refresh(true);
        }

        public void SetIO(IOPins mask, bool sendRightAway)
        {
            SetIO((uint)mask, true, sendRightAway);
        }

        public void SetIO(IOPins mask, bool high, bool sendRightAway)
        {
            SetIO((uint)mask, high, sendRightAway);
        }

        public void ResetIO(IOPins mask, bool sendRightAway)
        {
            SetIO((uint)mask, false, sendRightAway);
        }

        public void Refresh(bool force)
        {
            SendData(force);
        }

        private void SetIO(uint data, bool set, bool doSendData)
        {
            // Monitor locks are reentrant, so the nested lock taken in SendData on the same thread
            // does not block.
            lock (m_lock)
            {
                UpdatePayload(data, set);
                if (doSendData)
                    Refresh(false);
            }
        }

        private void SendData(bool force)
        {
            lock (m_lock)
            {
                if (force || IsPayloadChanged(m_payload))
                {
                    m_i2c.Write(m_payload);
                    CurrentPins = (IOPins)m_payload[1];
                }

                // The sent copy is updated even when nothing was written, which keeps it equal to
                // the staged payload.
                UpdateSentPayload(m_payload);
            }
        }

        private bool IsPayloadChanged(byte[] newPayload)
        {
            for (var c = 1; c < m_lastPayload.Length; c++)
            {
                if (m_lastPayload[c] != newPayload[c])
                    return true;
            }
            return false;
        }

        private void UpdateSentPayload(byte[] newPayload)
        {
            for (var c = 0; c < m_lastPayload.Length; c++)
            {
                m_lastPayload[c] = newPayload[c];
            }
        }

        private void UpdatePayload(uint data, bool set)
        {
            for (var c = 1; c < m_payload.Length; c++)
            {
                // Each payload byte takes the next 8 bits of the mask. For example, 0x0102 with
                // three payload bytes sets 0x02 in byte 1 and 0x01 in byte 2. Mask bits beyond the
                // payload are ignored.
                var temp = (data >> ((c - 1) * 8)) & 0xff;
                if (set)
                    m_payload[c] |= (byte) temp;
                else
                    m_payload[c] &= (byte) ~temp;
            }
        }

        private IOPins CurrentPins
        {
            get { return m_currentPins; }
            set
            {
                if (value != m_currentPins)
                {
                    m_currentPins = value;
                    IOChanged(m_currentPins);
                    TubeHardware.IOStatusLogger.Log(m_currentPins);
                }
            }
        }
    }
}

/*
 * Queues outgoing bytes and writes them to an II2CWriter in chunks of at most 32. Chunks are
 * written on a 100 ms timer and also as soon as 32 bytes are queued. Incoming bytes are read from
 * the same writer, up to 32 at a time, only when the local receive queue is empty, and are handed
 * out one per HasByte call. One lock guards both queues and every writer call, so timer ticks and
 * callers never interleave device access.
 */
using JalbeNix.Controller.Contracts;
using System;
using System.Collections.Generic;
using System.Threading;

namespace JalbeNix.CameraLogic.I2c
{
    public class I2CConnector : IDisposable
    {
        private Timer m_Timer;
        private II2CWriter m_I2C;
        private List<byte> m_ToSend = new List<byte>();
        private LinkedList<byte> m_Received = new LinkedList<byte>();
        private object m_Lock = new object();
        public I2CConnector(II2CWriter i2c)
        {
            this.m_I2C = i2c;
            // A due time of 0 starts the first flush at once, then one every 100 ms.
            this.m_Timer = new Timer(OnTimer, null, 0, 100);
        }
        private void OnTimer(object state)
        {
            this.Flush();
        }
        private void Flush()
        {
            lock (this.m_Lock)
            {
                if (this.m_ToSend.Count > 0)
                {
                    // With 70 bytes queued, one tick sends 32, the next sends 32 more, and a third
                    // sends the last 6.
                    byte[] array = this.m_ToSend.GetRange(0, Math.Min(32, this.m_ToSend.Count)).ToArray();
                    try
                    {
                        this.m_I2C.Write(array);
                        // Bytes are removed only after Write returns, so a write that throws
                        // leaves them queued for the next tick to retry.
                        this.m_ToSend.RemoveRange(0, array.Length);
                    }
                    catch { }
                }
            }
        }
        public void AppendByte(byte val)
        {
            lock (this.m_Lock)
            {
                this.m_ToSend.Add(val);
                // Flush runs while this thread already holds the lock, which C# locks allow.
                if (this.m_ToSend.Count == 32)
                {
                    this.Flush();
                }
            }
        }
        public bool HasByte(out byte val)
        {
            lock (this.m_Lock)
            {
                // The device is read only once the local queue is empty, so bytes keep their
                // order.
                if (this.m_Received.Count == 0 &&
                    this.m_I2C.Read(out byte[] contents, 32) &&
                    contents != null)
                {
                    foreach (byte b in contents)
                    {
                        this.m_Received.AddLast(b);
                    }
                }

                if (this.m_Received.Count > 0)
                {
                    val = this.m_Received.First.Value;
                    this.m_Received.RemoveFirst();
                    return true;
                }
            }
            // Returns false with 0 when nothing is buffered and the read yields no bytes.
            val = 0;
            return false;
        }
        private bool disposedValue;
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.m_Timer.Dispose();
                }
                this.disposedValue = true;
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

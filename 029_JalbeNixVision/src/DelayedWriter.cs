/*
 * Rate-limits byte-array writes to a supplied writer action. A write goes straight through only
 * when more than MinDelay milliseconds have passed since the last real send. Otherwise a copy is
 * queued, and a multimedia timer drains the queue one item per allowed slot. MinDelay follows the
 * placement settings' MinSignalLengthMS, and the queue is dropped when the camera info service
 * raises CameraPausing. The queue, the stopwatch and the timer are all touched only under m_Lock,
 * so Write and the timer tick cannot interleave.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using AuxiliaryFunctions.Hardware;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Hardware;

namespace JalbeNix.Vision
{
    public class DelayedWriter
    {
        private readonly MultimediaTimer m_Timer = new MultimediaTimer();
        private readonly Action<byte[]> m_Writer;
        private readonly Queue<byte[]> m_Queue = new Queue<byte[]>();
        private readonly object m_Lock = new object();
        private readonly Stopwatch m_Stopwatch = new Stopwatch();

        private int m_MinDelay;
        public int MinDelay
        {
            get { return m_MinDelay; }
            set
            {
                if (m_MinDelay != value)
                {
                    m_MinDelay = value;
                    // A non-positive delay stops the timer, and CanFlush then lets every write
                    // through; a positive delay becomes the timer period.
                    if (value <= 0)
                    {
                        m_Timer.Stop();
                    }
                    else
                    {
                        m_Timer.Period = value;
                    }
                }
            }
        }
        
        /// <summary>
        /// Both are resolved from the registry when the object is created, and the constructor
        /// dereferences them at once.
        /// </summary>
        private readonly IPlacementSettings m_PlacementSettings = ServiceExtensions.Settings[SettingsType.Placement] as IPlacementSettings;
        private readonly ICameraInfoService m_CameraInfoService = ServiceExtensions.Services[ServiceType.CameraInfo] as ICameraInfoService;

        public DelayedWriter(Action<byte[]> writer)
        {
            // Weak subscriptions mean the long-lived settings object and service do not keep this
            // writer reachable.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler((INotifyPropertyChanged)m_PlacementSettings, "PropertyChanged", OnPlacementSettingsChanged);
            WeakEventManager<ICameraInfoService, CameraStripeEventArgs>.AddHandler(m_CameraInfoService, "CameraPausing", OnCameraPausing);
            MinDelay = m_PlacementSettings.MinSignalLengthMS;
            m_Writer = writer;

            m_Timer.Tick += OnTimer;
            m_Timer.Mode = TimerMode.Minimum;
            m_Stopwatch.Start();
        }

        private void OnCameraPausing(object sender, CameraStripeEventArgs e)
        {
            lock (m_Lock)
            {
                // Pending data is discarded, but what has already been sent and the stopwatch are
                // left as they are.
                m_Queue.Clear();
            }
        }

        private void OnPlacementSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(m_PlacementSettings.MinSignalLengthMS))
            {
                MinDelay = m_PlacementSettings.MinSignalLengthMS;
            }
        }

        public void Write(byte[] data)
        {
            lock (m_Lock)
            {
                byte[] toSend;

                // With a backlog, the oldest queued item is sent first and the new data joins the
                // end, which keeps the order of writes.
                if (CanFlush)
                {
                    if (m_Queue.Any())
                    {
                        toSend = m_Queue.Dequeue();
                    }
                    else
                    {
                        toSend = data;
                        data = null;
                    }
                }
                else
                {
                    toSend = null;
                }

                if (data != null)
                {
                    // The copy lets the caller reuse its buffer once Write returns. Example: with
                    // MinDelay 20 and a send 5 ms ago, CanFlush is false, so the data is copied
                    // here and Flush(null) starts the timer.
                    m_Queue.Enqueue((byte[])data.Clone());
                }

                // Called even when nothing is sent, so the timer is started for the queue; the
                // stopwatch is restarted only when something is sent.
                Flush(toSend);
            }
        }

        private void OnTimer(object sender, EventArgs e)
        {
            lock (m_Lock)
            {
                if (m_Queue.Any())
                {
                    if (CanFlush)
                    {
                        Flush(m_Queue.Dequeue());
                    }
                    else
                    {
                        // The tick came before the delay ran out, so the timer is armed again for
                        // another try.
                        m_Timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// The test is strict: with MinDelay 10, an elapsed 10.0 ms still waits, while 10.5 ms may
        /// send.
        /// </summary>
        private bool CanFlush => 
            MinDelay > 0
            ? m_Stopwatch.Elapsed.TotalMilliseconds > MinDelay
            : true;

        /// <summary>
        /// Must be called under m_Lock. It restarts the stopwatch only when toSend is not null, so
        /// an empty flush does not push the next allowed write back.
        /// </summary>
        private void Flush(byte[] toSend)
        {
            if (toSend != null)
            {
                m_Writer(toSend);
            }
            if (m_Queue.Any())
            {
                // A delay of zero or more leaves the backlog to the timer, one item per tick.
                if (MinDelay >= 0)
                {
                    m_Timer.Start();
                }
                else
                {
                    // A negative delay sends the whole backlog at once, in queue order.
                    do
                    {
                        m_Writer(m_Queue.Dequeue());
                    } while (m_Queue.Any());
                }
            }

            if (toSend != null)
            {
                m_Stopwatch.Restart();
            }
        }
    }
}

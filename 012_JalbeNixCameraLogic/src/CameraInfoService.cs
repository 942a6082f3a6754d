using System;
using System.Collections.Generic;
using System.Linq;
using Brilato.Core;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeHardware;

namespace JalbeNix.CameraLogic
{
    /// <summary>
    /// What the camera thread reports of its stripes: each acquired stripe (its last line, as the
    /// statistics counted it), machine stops and starts, pauses and resumes, and the stripe infos
    /// (stops, pauses, errors) at their lines. The signal lines of the last HistoryLength stripes
    /// are kept for QuerySignalLine, the stripe infos as long as their lines are among them.
    /// </summary>
    public class CameraInfoService : IService, ICameraInfoProvider
    {
        /// <summary>The stripes kept: one round of the history.</summary>
        private const int HistoryLength = 4096;

        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private readonly object m_Lock = new object();
        private readonly CameraStripeInfo[] m_History = new CameraStripeInfo[HistoryLength];
        private readonly List<(long Start, long Length, StripeInfo[] Infos)> m_StripeInfos = new List<(long, long, StripeInfo[])>();
        private long m_Count;
        private long m_MaxSignalLine;
        private IuEyeThreadClass m_CameraThread;

        public CameraInfoService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.CameraInfo;

        public event Action<CameraStripeInfo> AcquiredLine = s => { };
        public event Action<object, CameraStripeEventArgs> MachineStopped = (s, e) => { };
        public event Action<object, CameraStripeEventArgs> MachineStarted = (s, e) => { };
        public event Action<object, CameraStripeEventArgs> CameraPausing = (s, e) => { };
        public event Action<object, CameraStripeEventArgs> CameraPaused = (s, e) => { };
        public event Action<object, CameraStripeEventArgs> CameraResumed = (s, e) => { };

        private static IStatisticsInputService Statistics => ServiceExtensions.Services[ServiceType.StatisticsInputService] as IStatisticsInputService;

        /// <summary>
        /// No speed comes from QLink here: both are the machine speed the acquisition measures (m/s).
        /// </summary>
        public double CurrentSpeed => Statistics?.AverageMachineSpeed_m_per_sec ?? 0;

        public double AverageSpeed => CurrentSpeed;

        public long MaxSignalLine => m_MaxSignalLine;

        public double MaxCameraRepeat => ServiceExtensions.Settings<ISignalQueueSettings>(SettingsType.SignalQueue)?.SignalLineToRepeat(MaxSignalLine) ?? 0;

        public bool MachineRunning { get; private set; }

        public CameraStripeInfo LastCameraStripe { get; private set; } = new CameraStripeInfo(0, 0, 0);

        /// <summary>Line -1 until the machine has stopped.</summary>
        public CameraStripeInfo LastMachineStop { get; private set; } = new CameraStripeInfo(-1, 0, 0);

        public void SetCameraThread(object cameraThread) => m_CameraThread = cameraThread as IuEyeThreadClass;

        /// <summary>
        /// The stripe ends at the line the statistics counted for it; the first stripe after a stop
        /// starts the machine.
        /// </summary>
        public void FireAcquiredLine(int missedTriggers, long timeStamp)
        {
            var stripe = new CameraStripeInfo(Statistics?.AccumulatedMasterLines ?? 0, missedTriggers, timeStamp);
            bool started;
            lock (m_Lock)
            {
                m_History[m_Count++ % HistoryLength] = stripe;
                m_MaxSignalLine = Math.Max(m_MaxSignalLine, stripe.SignalLine);
                LastCameraStripe = stripe;
                started = !MachineRunning;
                MachineRunning = true;
            }
            if (started)
                MachineStarted(this, new CameraStripeEventArgs(stripe));
            AcquiredLine(stripe);
        }

        /// <summary>
        /// Reports the stop at the last stripe, once: false while the machine stands already.
        /// </summary>
        public bool FireMachineStopped()
        {
            lock (m_Lock)
            {
                if (!MachineRunning)
                    return false;
                MachineRunning = false;
                LastMachineStop = LastCameraStripe;
            }
            log.Info("Machine stopped at camera line {0}", LastMachineStop.Line);
            MachineStopped(this, new CameraStripeEventArgs(LastMachineStop));
            return true;
        }

        public void FireCameraPausing() => CameraPausing(this, new CameraStripeEventArgs(LastCameraStripe));

        public void FireCameraPaused() => CameraPaused(this, new CameraStripeEventArgs(LastCameraStripe));

        public void FireCameraResumed() => CameraResumed(this, new CameraStripeEventArgs(LastCameraStripe));

        /// <summary>
        /// The camera line's stripe among the last HistoryLength: its signal line less the lines
        /// from the camera line to the stripe's end.
        /// </summary>
        public long QuerySignalLine(long cameraLine)
        {
            lock (m_Lock)
            {
                long first = Math.Max(0, m_Count - HistoryLength);
                for (long i = m_Count - 1; i >= first; i--)
                {
                    var stripe = m_History[i % HistoryLength];
                    // The stripe starts after the one before it; of the oldest kept only its last line is known.
                    long start = i > first ? m_History[(i - 1) % HistoryLength].Line : i == 0 ? -1 : stripe.Line - 1;
                    if (start < cameraLine && cameraLine <= stripe.Line)
                        return stripe.SignalLine - (stripe.Line - cameraLine);
                }
                return -1;
            }
        }

        public void AddStripeInfos(long startLine, long lineCount, StripeInfo[] infos)
        {
            lock (m_Lock)
            {
                // What lies before the oldest stripe kept is gone.
                long oldest = m_Count > HistoryLength ? m_History[m_Count % HistoryLength].Line : long.MinValue;
                m_StripeInfos.RemoveAll(i => i.Start + i.Length < oldest);
                m_StripeInfos.Add((startLine, lineCount, infos));
            }
        }

        /// <summary>The infos recorded for lines that overlap start to start plus length.</summary>
        public StripeInfo[] GetStripeInfos(long start, long length)
        {
            lock (m_Lock)
            {
                return m_StripeInfos.Where(i => i.Start < start + length && start < i.Start + i.Length).SelectMany(i => i.Infos).ToArray();
            }
        }

        public bool HasStripeInfos(long start, long length, params StripeInfoType[] info) =>
            GetStripeInfos(start, length).Any(i => info.Contains(i.InfoType));

        public void Reset()
        {
            lock (m_Lock)
            {
                Array.Clear(m_History, 0, HistoryLength);
                m_Count = 0;
                m_StripeInfos.Clear();
                m_MaxSignalLine = 0;
                LastCameraStripe = new CameraStripeInfo(0, 0, 0);
                LastMachineStop = new CameraStripeInfo(-1, 0, 0);
            }
        }

        /// <summary>
        /// The repeat's signal line becomes the maximum the next repeat step is measured against.
        /// </summary>
        public void ResetMaxSignalLine(int repeat, long signalLine) => m_MaxSignalLine = signalLine;

        /// <summary>The camera thread resumes; CameraResumed tells when it has.</summary>
        public void StartCamera() => m_CameraThread?.ChangeStripeCameraStateSync(uEyeThreadState.Running, true);

        /// <summary>The camera thread pauses; CameraPausing and CameraPaused tell when it does.</summary>
        public void PauseCamera() => m_CameraThread?.ChangeStripeCameraStateSync(uEyeThreadState.Paused, true);
    }
}

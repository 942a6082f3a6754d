/*
 * Stands in for camera information: it registers itself when constructed and then answers every
 * query with a fixed value, such as speed 10, zero, default stripe info or an empty array. Its
 * events are declared but never raised. Its Fire and camera-control methods do nothing, so no call
 * sequence changes its results.
 */
using System;
using JalbeNix.ServiceRegistry;
using TubeContracts.Hardware;

namespace JalbeNix.CameraLogic
{
    public class NullCameraInfoService : IService, ICameraInfoProvider, ICameraInfoService
    {
        public NullCameraInfoService()
        {
            // Registration runs inside the constructor, so no separate setup call is needed.
            this.Register();
        }

        /// <summary>
        /// Both speeds are a fixed 10, unlike the other numeric members, which return zero.
        /// </summary>
        public double CurrentSpeed => 10;

        public double AverageSpeed => 10;

        public long MaxSignalLine => default;

        public double MaxCameraRepeat => default;

        public CameraStripeInfo LastCameraStripe => default;

        public CameraStripeInfo LastMachineStop => default;

        public ServiceType ServiceType => ServiceType.Framework;

        /// <summary>
        /// None of these events is ever raised, so subscribed handlers are never invoked.
        /// </summary>
        public event Action<CameraStripeInfo> AcquiredLine;
        public event Action<object, CameraStripeEventArgs> MachineStopped;
        public event Action<object, CameraStripeEventArgs> MachineStarted;
        public event Action<object, CameraStripeEventArgs> CameraPausing;
        public event Action<object, CameraStripeEventArgs> CameraPaused;
        public event Action<object, CameraStripeEventArgs> CameraResumed;

        public bool MachineRunning => false;

        public void FireAcquiredLine(int missedTriggers, long timeStamp)
        {
            
        }

        public void FireCameraPaused()
        {
            
        }

        public void FireCameraResumed()
        {
            
        }

        /// <summary>
        /// Returns false on every call, matching MachineRunning.
        /// </summary>
        public bool FireMachineStopped()
        {
            return false;
        }

        public void FireCameraPausing()
        {
        }

        public void AddStripeInfos(long startLine, long lineCount, StripeInfo[] infos)
        {
        }

        /// <summary>
        /// Returns a new empty array rather than null, so callers can iterate the result directly;
        /// start and length are ignored.
        /// </summary>
        public StripeInfo[] GetStripeInfos(long start, long length) => new StripeInfo[0];

        /// <summary>
        /// False for any range and any stripe types, consistent with GetStripeInfos returning
        /// nothing.
        /// </summary>
        public bool HasStripeInfos(long start, long length, params StripeInfoType[] info) => false;

        public void PauseCamera()
        {
            
        }

        public long QuerySignalLine(long cameraLine)
        {
            return 0;
        }

        public void Reset()
        {
            
        }

        public void ResetMaxSignalLine(int repeat, long signalLine)
        {
            
        }

        public void SetCameraThread(object cameraThread)
        {
            
        }

        public void StartCamera()
        {
            
        }
    }
}

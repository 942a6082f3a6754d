namespace JalbeNix.Vision.Contracts
{
    /// <summary>
    /// Start/stop state shared by the drivers' cameras.
    /// </summary>
    public abstract class CameraBase
    {
        protected bool DeviceStarted { get; private set; }

        public virtual void StartDevice()
        {
            DeviceStarted = true;
        }

        public virtual void StopDevice()
        {
            DeviceStarted = false;
        }
    }
}

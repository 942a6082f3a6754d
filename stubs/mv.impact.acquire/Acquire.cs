// Stand-in for the camera vendor's .NET acquisition driver (mv.impact.acquire), which is not
// served here. It holds only what the BlueFox driver (018) calls. No camera is attached on this
// machine: DeviceManager lists no device, so the driver finds none and opens none. Error codes
// are our own numbers: 0 means no error, driver errors are negative.
using System;
using System.Collections.Generic;

namespace mv.impact.acquire
{
    public enum TBoolean
    {
        bFalse,
        bTrue
    }

    public enum TAcquisitionStartStopBehaviour
    {
        assbDefault,
        assbUser
    }

    public enum TDeviceState
    {
        dsAbsent,
        dsPresent,
        dsInitializing,
        dsUnreachable,
        dsPowerDown
    }

    public enum TRequestResult
    {
        rrOK,
        rrTimeout,
        rrError,
        rrRequestAborted,
        rrFrameIncomplete,
        rrDeviceAccessLost,
        rrUnprocessibleRequest,
        rrNotEnoughMemory,
        rrFrameCorrupt
    }

    public enum TDMR_ERROR
    {
        DMR_NO_ERROR = 0,
        DMR_DEV_NOT_FOUND = -1,
        DMR_DEV_REQUEST_CREATION_FAILED = -2,
        DMR_INTERNAL_ERROR = -3,
        DMR_OUT_OF_MEMORY = -4,
        DMR_WAIT_ABANDONED = -5,
        DMR_DEV_REQUEST_QUEUE_EMPTY = -6,
        DEV_UNKNOWN_ERROR = -20,
        DEV_NOT_OPENED = -21,
        DEV_WAIT_FOR_REQUEST_FAILED = -22,
        DEV_NO_FREE_REQUEST_AVAILABLE = -23,
        DEV_INTERNAL_ERROR = -24,
        DEV_ACCESS_DENIED = -25,
        DEV_REQUEST_CANT_BE_UNLOCKED = -26,
        DEV_LOCKED_REQUEST_IN_QUEUE = -27,
        DEV_REQUEST_ALREADY_IN_USE = -28
    }

    public enum TPROPHANDLING_ERROR
    {
        PROPHANDLING_INVALID_INPUT_PARAMETER = -100,
        PROPHANDLING_UNSUPPORTED_PARAMETER = -101
    }

    /// <summary>
    /// A driver object whose changes a ComponentCallback can follow.
    /// </summary>
    public class Component
    {
        internal event Action Changed;

        protected void OnChanged()
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// A device property: a value with a range, readable as text.
    /// </summary>
    public class Property<T> : Component
    {
        private T m_value;

        public Property(T value = default(T), T minValue = default(T), T maxValue = default(T))
        {
            m_value = value;
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public T minValue { get; }
        public T maxValue { get; }

        public T read() => m_value;

        public string readS() => Convert.ToString(m_value, System.Globalization.CultureInfo.InvariantCulture);

        public void write(T value)
        {
            m_value = value;
            OnChanged();
        }

        public void writeS(string value)
        {
            write(typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value)
                : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A device function without arguments.
    /// </summary>
    public class Method : Component
    {
        private readonly Func<int> m_function;

        public Method(Func<int> function)
        {
            m_function = function;
        }

        public int call() => m_function();
    }

    /// <summary>
    /// Runs execute whenever one of the registered components changes.
    /// </summary>
    public abstract class ComponentCallback
    {
        public void registerComponent(Component component)
        {
            component.Changed += () => execute(component, null);
        }

        protected abstract void execute(Component component, object userData);
    }

    public class Device
    {
        internal Device(string serial, string product, string family)
        {
            this.serial = new Property<string>(serial);
            this.product = new Property<string>(product);
            this.family = new Property<string>(family);
        }

        public Property<string> serial { get; }
        public Property<string> product { get; }
        public Property<string> family { get; }
        public Property<string> firmwareVersion { get; } = new Property<string>("0.0.0.0");
        public Property<int> deviceID { get; } = new Property<int>();
        public Property<TDeviceState> state { get; } = new Property<TDeviceState>(TDeviceState.dsAbsent);
        public Property<TBoolean> userControlledImageProcessingEnable { get; } = new Property<TBoolean>();
        public Property<TAcquisitionStartStopBehaviour> acquisitionStartStopBehaviour { get; } = new Property<TAcquisitionStartStopBehaviour>();
        public bool isOpen { get; private set; }

        public void open()
        {
            if (state.read() != TDeviceState.dsPresent)
                throw new ImpactAcquireException(TDMR_ERROR.DMR_DEV_NOT_FOUND);
            isOpen = true;
        }

        public void close()
        {
            isOpen = false;
        }
    }

    /// <summary>
    /// The devices the driver sees. No camera is attached here, so the list stays empty.
    /// </summary>
    public static class DeviceManager
    {
        private static readonly List<Device> s_devices = new List<Device>();

        public static int deviceCount => s_devices.Count;

        public static Device getDevice(int index) => s_devices[index];

        /// <summary>
        /// Null when no attached device has this serial.
        /// </summary>
        public static Device getDeviceBySerial(string serial) => s_devices.Find(d => d.serial.read() == serial);
    }

    public class ImpactAcquireException : Exception
    {
        public ImpactAcquireException(TDMR_ERROR error) : base(getErrorCodeAsString(error))
        {
        }

        public static string getErrorCodeAsString(TDMR_ERROR error) => $"{error} ({(int)error})";
    }

    public class Request
    {
        public Property<TRequestResult> requestResult { get; } = new Property<TRequestResult>();
        public Property<IntPtr> imageData { get; } = new Property<IntPtr>();
        public Property<long> infoTimeStamp_us { get; } = new Property<long>();

        public int unlock() => 0;
    }

    /// <summary>
    /// The request queue of an open device. With no camera behind it no request is ever filled:
    /// the queue takes none and waiting fails.
    /// </summary>
    public class FunctionInterface : IDisposable
    {
        public FunctionInterface(Device device)
        {
            if (!device.isOpen)
                throw new ImpactAcquireException(TDMR_ERROR.DEV_NOT_OPENED);
        }

        public int imageRequestSingle() => (int)TDMR_ERROR.DEV_NO_FREE_REQUEST_AVAILABLE;

        public int imageRequestWaitFor(int timeoutMs) => (int)TDMR_ERROR.DEV_WAIT_FOR_REQUEST_FAILED;

        public bool isRequestNrValid(int number) => false;

        public Request getRequest(int number) => throw new ImpactAcquireException(TDMR_ERROR.DEV_UNKNOWN_ERROR);

        public int imageRequestReset(int requestCtrl) => 0;

        public int acquisitionStart() => 0;

        public int acquisitionStop() => 0;

        public void Dispose()
        {
        }
    }

    public class SystemSettings
    {
        public SystemSettings(Device device)
        {
        }

        public Property<int> requestCount { get; } = new Property<int>(4, 1, 256);
    }

    public class ImageRequestControl
    {
        public ImageRequestControl(Device device)
        {
        }
    }

    public class BasicDeviceSettings
    {
        public BasicDeviceSettings(Device device)
        {
        }
    }

    public class ImageProcessing
    {
        public ImageProcessing(Device device)
        {
        }
    }
}

// Stand-in for the GenICam feature classes of the camera vendor's .NET driver (see Acquire.cs):
// the features of a device, with plain values, for the members the BlueFox driver calls.
namespace mv.impact.acquire.GenICam
{
    public class DeviceControl
    {
        public DeviceControl(Device device)
        {
        }
    }

    public class ImageFormatControl
    {
        public ImageFormatControl(Device device)
        {
        }

        public Property<string> pixelFormat { get; } = new Property<string>("BGRa8");
        public Property<long> sensorWidth { get; } = new Property<long>();
        public Property<long> sensorHeight { get; } = new Property<long>();
    }

    public class AcquisitionControl
    {
        public AcquisitionControl(Device device)
        {
        }

        public Property<long> mvAcquisitionMemoryMaxFrameCount { get; } = new Property<long>();
    }

    public class AnalogControl
    {
        public AnalogControl(Device device)
        {
        }

        public Property<string> blackLevelSelector { get; } = new Property<string>("All");
        public Property<double> blackLevel { get; } = new Property<double>(0, 0, 100);
    }

    public class TransportLayerControl
    {
        public TransportLayerControl(Device device)
        {
        }

        public Method mvU3VErrorCounterReset { get; } = new Method(() => 0);
    }

    /// <summary>
    /// The driver's view of the host: its interfaces (USB controllers).
    /// </summary>
    public class SystemModule
    {
        public SystemModule(Device device)
        {
        }

        public Property<long> interfaceSelector { get; } = new Property<long>();
    }

    /// <summary>
    /// One host interface and the devices on it; none here.
    /// </summary>
    public class InterfaceModule
    {
        public InterfaceModule(SystemModule systemModule, long index)
        {
            deviceSelector = new Property<long>(0, 0, -1);
        }

        public Property<long> deviceSelector { get; }
        public Property<string> deviceSerialNumber { get; } = new Property<string>("");
        public Method deviceUpdateList { get; } = new Method(() => 0);
        public Property<long> deviceLinkSpeed { get; } = new Property<long>();
    }

    /// <summary>
    /// The I2C bus a device offers on its connector.
    /// </summary>
    public class I2cControl
    {
        private readonly Device m_device;

        public I2cControl(Device device)
        {
            m_device = device;
        }

        public void write(long address, byte[] data)
        {
            if (!m_device.isOpen)
                throw new ImpactAcquireException(TDMR_ERROR.DEV_NOT_OPENED);
        }
    }
}

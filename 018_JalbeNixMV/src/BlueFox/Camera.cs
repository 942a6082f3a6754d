/*
 * Wraps one blueFox camera from the mvIMPACT Acquire driver. The constructor finds the device by
 * serial number, checks its USB link speed, opens it and builds the driver property objects and
 * settings. Acquisition runs as a queue of capture requests: StartDevice resets and refills the
 * queue, WaitForImage takes one finished request, hands its data out as a CameraStripe from
 * StripeBuffers and then queues free requests again, and StopDevice empties the queue. Driver,
 * request and device-state errors are logged, raised through CameraErrorOccurred and mapped to
 * AcquisitionResult values.
 */
#region

using mv.impact.acquire;
using mv.impact.acquire.GenICam;
using NLog;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using AuxiliaryFunctions.UI;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using DeviceManager = mv.impact.acquire.DeviceManager;
using Rectangle = System.Drawing.Rectangle;

#endregion

namespace JalbeNix.MV.BlueFox
{
    public class Camera : CameraBase, IAcquisitionDevice
    {
        #region Class Members

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        #endregion

        public event Action<DeviceStatus> DeviceStatusChanged;

        /// <summary>
        /// Starts with an empty delegate, so it is never null, and raising it with no subscribers
        /// does nothing.
        /// </summary>
        public event Action<string, CameraErrorType, string, int> CameraErrorOccurred = delegate { };

        /// <summary>
        /// Indexed by the driver's request number in WaitForImage, so entry n must belong to
        /// request n.
        /// </summary>
        public List<CameraStripe> StripeBuffers { get; } = new List<CameraStripe>();

        private bool disposed;
        /// <summary>
        /// Read from mvAcquisitionMemoryMaxFrameCount on each start and passed to the overload
        /// handler when it checks the camera buffer fill state.
        /// </summary>
        private int maxNumberOfCameraBuffers;
        private Statistics statistics;
        private OverloadHandling.OverloadHandlerBase overloadHandler;
        /// <summary>
        /// Set when a failed wait or a failed request finds the device absent. The next
        /// WaitForImage call after the device is back uses it to rebuild the acquisition.
        /// </summary>
        private bool m_deviceWasAbsent;
        /// <summary>
        /// Counts the requests queued with the driver. It goes up on each successful
        /// imageRequestSingle and down when WaitForImage receives a request.
        /// </summary>
        private int m_attachedRequestsCount;
        /// <summary>
        /// These two values are kept from InitializeImageMemory so that RestoreImageBuffers can
        /// rebuild the same buffers after the device returns.
        /// </summary>
        private int m_numberOfBuffers;
        private int m_imageBufferHeight;
        /// <summary>
        /// Keeps the warning about a partly filled request queue to once per StartDevice.
        /// </summary>
        private bool m_requestDifferenceAlreadyLogged;
        bool IAcquisitionDevice.DeviceStarted => base.DeviceStarted;

        #region Constructors

        public Camera(string serialNumber, Version currentDriverVersion, ICameraSettingsProxy proxySettings)
        {
            // Registers default camera-type settings when the registry holds no IMVCameraSettings
            // yet.
            if (!(ServiceExtensions.Settings[SettingsType.CameraTypeSettings] is IMVCameraSettings))
            {
                ISerializableSettingExtensions.Register(new MVCameraSettings());
            }

            CurrentDriverVersion = currentDriverVersion;
            Device = DeviceManager.getDeviceBySerial(serialNumber);
            if (Device == null)
            {
                throw new BlueFoxCameraException($"Failed to open the blueFox camera with serial number {serialNumber}",
                    null);
            }

            // Passing true resets the stripe interval to 0, so the camera always starts with the
            // no-check handler. RefreshOverloadHandler is the way to pick up a configured interval
            // later.
            overloadHandler = GetOverloadHandler(true);
            Initialize(serialNumber, proxySettings);
        }

        internal IAssignableCameraSettings ProxySettings { get; private set; }

        /// <summary>
        /// Any failure here, including one from the USB check, is rethrown as a
        /// BlueFoxCameraException that carries the serial number.
        /// </summary>
        private void Initialize(string serialNumber, ICameraSettingsProxy proxySettings)
        {
            try
            {
                // Runs before the device is opened. It can block, showing the dialog again, until
                // the link is fast enough or the user cancels and the process ends.
                CheckUsb3Speed(serialNumber);

                // Set the desired overload handling preferences
                Device.userControlledImageProcessingEnable.write(overloadHandler.Settings.DriverSkipOverloadFramesEnabled ? TBoolean.bTrue : TBoolean.bFalse);
                // Both of these settings are written before open(); the property objects below are
                // created only after the device has been opened.
                Device.acquisitionStartStopBehaviour.write(TAcquisitionStartStopBehaviour.assbUser);

                Device.open();

                DeviceControl = new DeviceControl(Device);
                FunctionInterface = new FunctionInterface(Device);
                ImageRequestControl = new ImageRequestControl(Device);
                ImageFormatControl = new ImageFormatControl(Device);
                SystemSettings = new SystemSettings(Device);
                BasicDeviceSettings = new BasicDeviceSettings(Device);
                AcquisitionControl = new AcquisitionControl(Device);
                ImageProcessing = new ImageProcessing(Device);
                AnalogControl = new AnalogControl(Device);

                var fwString = Device.firmwareVersion.readS();
                // Throws if the firmware string is not in a form that Version can parse, which
                // makes the whole open fail.
                Firmware = new Version(fwString);

                TransportLayerControl = new TransportLayerControl(Device);
                CameraIO = new CameraIO(this);
                statistics = new Statistics(this);
                new DeviceStatusCallback(this).registerComponent(Device.state);

                Settings = new CameraSettings(this, ref proxySettings);
                ProxySettings = proxySettings.CameraSettings;

                // Clears the USB3 error counters, so counts read later cover only this session.
                TransportLayerControl.mvU3VErrorCounterReset.call();
            }
            catch (Exception dex)
            {
                throw new BlueFoxCameraException($"Failed to open camera '{serialNumber}'!", dex);
            }
        }

        /// <summary>
        /// Returns the interface index, the device index and the system module that lead to the
        /// serial number. The loop has no exit except finding the camera: after each full pass that
        /// fails, the user chooses between retrying the scan and ending the process.
        /// </summary>
        private (long, long, SystemModule) IDsFromSystemModule(string serialNumber)
        {
            var sytemModule = new SystemModule(DeviceManager.getDeviceBySerial(serialNumber));
            while (true)
            {
                // we don't know which interface the camera is attached to so we have to go through all three:
                for (var i = 0L; i <= sytemModule.interfaceSelector.maxValue; ++i)
                {
                    var interfaceModule = new InterfaceModule(sytemModule, i);

                    // The largest selector value is the last valid index, so the device count is
                    // one more than it.
                    var deviceCount = interfaceModule.deviceSelector.maxValue + 1;

                    // now read the serial numbers for all devices on this interface
                    for (var j = 0L; j < deviceCount; j++)
                    {
                        interfaceModule.deviceSelector.write(j);
                        var currentDeviceSerial = interfaceModule.deviceSerialNumber.readS();

                        if (currentDeviceSerial != serialNumber)
                        {
                            continue;
                        }

                        // we found the camera so return the according settings!
                        return (i, j, sytemModule);
                    }
                }

                if (MessageBoxWrapper.Show(
                        $"The camera with serial number '{serialNumber}' cannot be found!",
                        "Camera error", MessageBoxWrapper.MessageBoxButtons.RetryCancel,
                        MessageBoxWrapper.MessageBoxIcon.Error) ==
                    MessageBoxWrapper.DialogResult.Cancel)
                {
                    // Ends the process at once; no exception is thrown and no cleanup runs.
                    Process.GetCurrentProcess().Kill();
                }
            }
        }

        /// <summary>
        /// Selects the camera on its interface, refreshes the device list and reads the link speed.
        /// While the speed is below the fixed threshold it shows a retry/cancel dialog and reads
        /// the speed again.
        /// </summary>
        private void CheckUsb3Speed(string serialNumber)
        {
            (long i_interface, long deviceNi, var systemModule) = IDsFromSystemModule(serialNumber);

            var interfaceModule = new InterfaceModule(systemModule, i_interface);

            interfaceModule.deviceSelector.write(deviceNi);
            interfaceModule.deviceUpdateList.call();

            var deviceLinkSpeed = interfaceModule.deviceLinkSpeed.read();
            while (deviceLinkSpeed < 625000000L)
            {
                var message =
                    $"Insufficient USB speed detected at camera '{serialNumber}'.\n" +
                    "Please verify that the camera cable is attached to an USB3 port, that the USB connector is plugged in correctly to the PC and the cable is not too long!";

                ShowDoOrDieMessage(message);

                interfaceModule.deviceUpdateList.call();
                deviceLinkSpeed = interfaceModule.deviceLinkSpeed.read();
            }
        }

        /// <summary>
        /// Logs the message and asks the user. Retry returns to the caller so it can check again,
        /// and Cancel kills the process.
        /// </summary>
        private void ShowDoOrDieMessage(string message)
        {
            log.Error(message);
            if (MessageBoxWrapper.Show(message,
                    "Camera error", MessageBoxWrapper.MessageBoxButtons.RetryCancel,
                    MessageBoxWrapper.MessageBoxIcon.Error) ==
                MessageBoxWrapper.DialogResult.Cancel)
            {
                Process.GetCurrentProcess().Kill();
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// True while capture buffers exist. ClearBuffers and Memory manage the list.
        /// </summary>
        public bool HasBuffersInUse => StripeBuffers.Count > 0;

        /// <summary>
        /// Gets the low level device driver object.
        /// </summary>
        internal Device Device { get; private set; }

        internal DeviceControl DeviceControl { get; private set; }

        internal FunctionInterface FunctionInterface { get; private set; }

        internal ImageRequestControl ImageRequestControl { get; private set; }

        internal ImageFormatControl ImageFormatControl { get; private set; }

        internal SystemSettings SystemSettings { get; private set; }

        internal BasicDeviceSettings BasicDeviceSettings { get; private set; }

        internal AcquisitionControl AcquisitionControl { get; private set; }

        internal ImageProcessing ImageProcessing { get; private set; }

        internal AnalogControl AnalogControl { get; private set; }

        internal TransportLayerControl TransportLayerControl { get; private set; }

        /// <summary>
        /// Gets the camera strobe IO.
        /// </summary>
        public ICameraIO CameraIO { get; private set; }

        /// <summary>
        /// Gets the current driver version.
        /// </summary>
        public Version CurrentDriverVersion { get; private set; }

        /// <summary>
        /// Gets the camera settings.
        /// </summary>
        public ICameraSettings Settings { get; private set; }

        /// <summary>
        /// Returns -1 when no device is set.
        /// </summary>
        public int DeviceID => Device?.deviceID.read() ?? -1;

        public Version Firmware { get; private set; }

        public II2C I2C { get; private set; }

        /// <summary>
        /// Compares the pixel format name in lower case, so "Mono8" and "mono12" both count as
        /// grayscale.
        /// </summary>
        public bool IsGrayScale =>
            Device != null && ImageFormatControl.pixelFormat.readS().ToLower().StartsWith("mono");

        /// <summary>
        /// Object that represents the camera statistics.
        /// </summary>
        public IAcquisitionStatistics Statistics => statistics;

        /// <summary>
        /// Gets camera's type (PtGrey, BlueFox, etc.).
        /// </summary>
        public DeviceType DeviceType => DeviceType.MV;

        #endregion

        #region Public Methods

        /// <summary>
        /// The disposed flag makes repeated calls no-ops. The order of steps is to unlock and free
        /// the capture buffers, then dispose the function interface, then close the device.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;

            ClearBuffers();

            FunctionInterface?.Dispose();

            // Close camera connection
            Device?.close();
        }

        /// <summary>
        /// The buffer size is sensor width times buffer height, multiplied by 4 for non-mono
        /// formats. For example, 1280 × 100 gives 128000 bytes for mono and 512000 for colour. A
        /// buffer count of 0 or less leaves the driver's request count unchanged.
        /// </summary>
        public void InitializeImageMemory(int numberOfBuffers, int imageBufferHeight)
        {
            m_numberOfBuffers = numberOfBuffers;
            m_imageBufferHeight = imageBufferHeight;

            var bufferSizeBytes = (int)ImageFormatControl.sensorWidth.read() * m_imageBufferHeight;
            if (!IsGrayScale)
            {
                bufferSizeBytes = bufferSizeBytes * 4;
            }

            if (m_numberOfBuffers > 0)
            {
                SystemSettings.requestCount.write(m_numberOfBuffers);
            }

            Memory.CreateCaptureBuffers(this, bufferSizeBytes);
        }

        private void RestoreImageBuffers()
        {
            InitializeImageMemory(m_numberOfBuffers, m_imageBufferHeight);
        }

        public string SerialNumber => Device.serial.readS();

        public string Model => Device.product.readS();

        public IDeviceDefinitions DeviceDefinitions => Definitions.Instance;

        /// <summary>
        /// Always throws; the timeout is passed to WaitForImage on each call instead.
        /// </summary>
        public void SetTimeout(TimeSpan milliSeconds)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns Normal with a filled stripe only when a request completes with rrOK and the
        /// overload handler keeps it. Every other path returns with stripe set to null or throws.
        /// </summary>
        public AcquisitionResult WaitForImage(TimeSpan timeoutInMilliSeconds, out ICameraStripe stripe)
        {
            stripe = null;

            // handle error while waiting for image!                    
            if (m_deviceWasAbsent && Device.state.read() != TDeviceState.dsAbsent)
            {
                StopDevice();
                Settings.Reload();
                ClearBuffers(true);
                RestoreImageBuffers();
                StartDevice();
                m_deviceWasAbsent = false;
            }

            // attach and lock at least one buffer:
            AttachAllRequests();

            // A non-negative result is a request number, and a negative result is a driver error
            // code.
            var index = FunctionInterface.imageRequestWaitFor((int)timeoutInMilliSeconds.TotalMilliseconds);
            var request = FunctionInterface.isRequestNrValid(index) ? FunctionInterface.getRequest(index) : null;
            if (request == null)
            {
                if (index < 0)
                {
                    // The negative value is read as a driver error. Device state is also checked
                    // here so that an unplugged camera is reported as a device issue as well.
                    TDMR_ERROR driverError = (TDMR_ERROR)index;
                    var deviceState = Device.state.read();
                    if (deviceState != TDeviceState.dsPresent)
                    {
                        m_deviceWasAbsent = deviceState == TDeviceState.dsAbsent;
                        HandleDeviceStatus(deviceState);
                    }

                    return HandleDriverError(driverError);
                }
                else
                {
                    // A non-negative index that is not a valid request is treated as a hard
                    // failure.
                    throw new BlueFoxCameraException(
                        $"Error while waiting for next image, although camera '{SerialNumber}' is attached...", null);
                }
            }

            // Called only once a real request has come back from the driver, so the count stays in
            // step with the queue.
            DecrementAttachedRequests();

            // Check result
            TRequestResult requestResult = request.requestResult.read();
            if (requestResult != TRequestResult.rrOK)
            {
                var deviceState = Device.state.read();
                m_deviceWasAbsent = deviceState == TDeviceState.dsAbsent;

                // Failed and dropped requests are unlocked at once so that the driver can reuse
                // them for the next capture.
                request.unlock();
                return HandleRequestError(requestResult);
            }

            // Returns true when the handler decides to drop this frame to relieve a filling camera
            // buffer. The caller sees Overflow_Acquired with no stripe.
            if (overloadHandler.CheckStatusAndProcess(this, request, maxNumberOfCameraBuffers))
            {
                request.unlock();
                return AcquisitionResult.Overflow_Acquired;
            }

            // The request is not unlocked here; it stays attached to the stripe for the consumer.
            var buf = StripeBuffers[index];
            stripe = buf;
            buf.Request = request;
            buf.Data = request.imageData.read();
            // The driver timestamp is in microseconds, and one microsecond is 10 ticks. For
            // example, 1500 µs becomes 15000 ticks, which is 1.5 ms.
            buf.TimeStamp = TimeSpan.FromTicks(request.infoTimeStamp_us.read() * 10);
            return AcquisitionResult.Normal;
        }

        /// <summary>
        /// CallerMemberName fills caller with the calling method's name, so the error log shows who
        /// requested the reset.
        /// </summary>
        public void ImageRequestReset([CallerMemberName] string caller = "")
        {
            var result = (TDMR_ERROR)FunctionInterface.imageRequestReset(0);
            if (result != TDMR_ERROR.DMR_NO_ERROR)
            {
                log.Error("Error resetting request for {0} from {1}: {2}", SerialNumber, caller, result);
                HandleDriverError(result);
            }
        }

        internal void SetOverloadStatistics(bool enabled, double threshold, double fillState)
        {
            statistics.OverloadHandlerActive = enabled;
            statistics.OverloadHandlerThreshold = threshold;
            statistics.OverloadHandlerCameraBufferFillState = fillState;
        }

        /// <summary>
        /// Always returns DeviceError after logging the state and raising the event with
        /// DeviceIssue.
        /// </summary>
        private AcquisitionResult HandleDeviceStatus(TDeviceState deviceState)
        {
            log.Error("Image acquisition error: " + BlueFoxCameraException.GetErrorText(deviceState, SerialNumber));

            CameraErrorOccurred?.Invoke(
                SerialNumber,
                CameraErrorType.DeviceIssue,
                deviceState.ToString(),
                (int)deviceState);

            return AcquisitionResult.DeviceError;
        }

        /// <summary>
        /// Request failures are logged as warnings, not errors, and reported as Overflow_Acquired,
        /// the same result as a dropped frame.
        /// </summary>
        private AcquisitionResult HandleRequestError(TRequestResult error)
        {
            log.Warn("Image acquisition warning: " + BlueFoxCameraException.GetErrorText(error, SerialNumber));

            CameraErrorOccurred?.Invoke(
                SerialNumber,
                CameraErrorType.RequestError,
                error.ToString(),
                (int)error);

            return AcquisitionResult.Overflow_Acquired;
        }

        /// <summary>
        /// Every branch raises CameraErrorOccurred with DriverError. The branches differ only in
        /// the result: DEV_NOT_OPENED gives Overflow_Acquired, DEV_WAIT_FOR_REQUEST_FAILED gives
        /// FrameIssue, and any other code gives DeviceError.
        /// </summary>
        internal AcquisitionResult HandleDriverError(TDMR_ERROR error)
        {
            switch (error)
            {
                case TDMR_ERROR.DEV_NOT_OPENED:
                    CameraErrorOccurred?.Invoke(
                        SerialNumber,
                        CameraErrorType.DriverError,
                        error.ToString(),
                        (int)error);
                    return AcquisitionResult.Overflow_Acquired;

                case TDMR_ERROR.DEV_WAIT_FOR_REQUEST_FAILED:
                    CameraErrorOccurred?.Invoke(
                        SerialNumber,
                        CameraErrorType.DriverError,
                        error.ToString(),
                        (int)error);

                    return AcquisitionResult.FrameIssue;

                default:
                    CameraErrorOccurred?.Invoke(
                        SerialNumber,
                        CameraErrorType.DriverError,
                        error.ToString(),
                        (int)error);
                    return AcquisitionResult.DeviceError;
            }
        }

        /// <summary>
        /// The steps run in this order: unlock buffers, clear the driver queue, reset the counters,
        /// queue every free request, then start acquisition. Starting before the queue is filled
        /// would leave the driver without buffers.
        /// </summary>
        public override void StartDevice()
        {
            log.Info("Starting Camera {0}", SerialNumber);

            UnlockAllBuffers();       // Unlock all buffers ahead of time
            FunctionInterface.imageRequestReset(0);
            // Read on each start because the overload handler compares the buffer fill state
            // against this limit.
            maxNumberOfCameraBuffers = (int)AcquisitionControl.mvAcquisitionMemoryMaxFrameCount.read();

            m_requestDifferenceAlreadyLogged = false;
            m_attachedRequestsCount = 0;

            // Capture continuously.
            TDMR_ERROR result = AttachAllRequests();
            // DEV_NO_FREE_REQUEST_AVAILABLE is the expected end of AttachAllRequests once every
            // request is queued. Any other code is reported and logged, but the start continues.
            if (result != TDMR_ERROR.DEV_NO_FREE_REQUEST_AVAILABLE)
            {
                HandleDriverError(result);

                log.Warn("'FunctionInterface.imageRequestSingle' returned with an unexpected result: {0}({1})",
                    result, ImpactAcquireException.getErrorCodeAsString(result));
            }

            result = (TDMR_ERROR)FunctionInterface.acquisitionStart();
            if (result != TDMR_ERROR.DMR_NO_ERROR)
            {
                // Only a failure of acquisitionStart stops the start with an exception.
                throw new BlueFoxCameraException((int)result, SerialNumber, "Failed to start image acquisition!");
            }

            base.StartDevice();
        }

        /// <summary>
        /// Queues requests until imageRequestSingle returns non-zero, and returns that final code.
        /// If the queued count differs from the configured buffer count, a warning is written once
        /// until the next StartDevice.
        /// </summary>
        private TDMR_ERROR AttachAllRequests()
        {
            // attach all unused requests:
            int requestResult;
            while ((requestResult = FunctionInterface.imageRequestSingle()) == 0)
            {
                IncrementAttachedRequests();
            }

            var result = (TDMR_ERROR)requestResult;
            if (!m_requestDifferenceAlreadyLogged && m_attachedRequestsCount != m_numberOfBuffers)
            {
                m_requestDifferenceAlreadyLogged = true;

                log.Warn(
                    $"Only {m_attachedRequestsCount} out of {m_numberOfBuffers} buffers could be attached for camera {SerialNumber}");
            }

            return result;
        }

        public override void StopDevice()
        {
            log.Info("Stopping Camera {0}", SerialNumber);

            UnlockAllBuffers();       // Unlock all buffers ahead of time to unlock in bulk versus one at a time

            // Negative codes count as errors here, so the device is stopped only after the queue
            // reset succeeds. A failure throws before acquisitionStop runs.
            int requestResetResult = FunctionInterface.imageRequestReset(0);
            if (IsError(requestResetResult))
            {
                throw new BlueFoxCameraException(
                    requestResetResult,
                    SerialNumber,
                    "Failed to stop device!");
            }

            // Explicitly stop IC acquisition.
            TDMR_ERROR stopAcquisitionResult = (TDMR_ERROR)FunctionInterface.acquisitionStop();
            if (stopAcquisitionResult != TDMR_ERROR.DMR_NO_ERROR)
            {
                throw new BlueFoxCameraException(
                    (int)stopAcquisitionResult,
                    SerialNumber,
                    "Failed to stop image acquisition!"
                );
            }

            // The base class is told the device stopped only after the driver calls succeed.
            base.StopDevice();
        }

        public void UnlockAllBuffers()
        {
            StripeBuffers.ForEach(buf => buf.Unlock());
        }

        #endregion

        #region Interface Methods

        public void ExitCamera()
        {
            Dispose();
        }

        public void ConfigureGPIOForI2C()
        {
        }

        public void NotifyDeviceStatusChanged(DeviceStatus status)
        {
            DeviceStatusChanged?.Invoke(status);
        }

        public II2C CreateI2cObject(byte i2cDeviceAddress)
        {
            return new I2C(this, i2cDeviceAddress);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Rebuilds the handler from the current settings without resetting the interval, so a
        /// configured interval can take effect.
        /// </summary>
        public void RefreshOverloadHandler()
        {
            overloadHandler = GetOverloadHandler(false);
        }

        /// <summary>
        /// Driver calls return non-negative values on success and negative error codes on failure.
        /// </summary>
        internal static bool IsError(int errorCode)
        {
            return errorCode < 0;
        }

        #endregion

        #region Private Methods

        internal int DecrementAttachedRequests()
        {
            // Leaves the count unchanged and returns -1 when it is already below 1, so the count
            // never goes negative.
            return m_attachedRequestsCount >= 1 ? Interlocked.Decrement(ref m_attachedRequestsCount) : -1;
        }

        private int IncrementAttachedRequests()
        {
            return Interlocked.Increment(ref m_attachedRequestsCount);
        }

        /// <summary>
        /// An interval of 0 selects no overload checks and 1 selects a check on every stripe. Any
        /// other value checks every N stripes. When no overload settings are registered, the
        /// defaults below are used, which skip overload frames in the driver.
        /// </summary>
        private OverloadHandling.OverloadHandlerBase GetOverloadHandler(bool doReset = false)
        {
            var settings =
                ServiceExtensions.Settings[SettingsType.VisionTypeSettings] as IOverloadHandlerSettings ??
                new DefaultOverloadHandlerSettings();

            if (doReset)
            {
                // This writes to the settings object that was obtained above, so the reset applies
                // beyond this handler.
                settings.CheckOverloadStatusEverySoManyStripes = 0;
            }

            if (settings.CheckOverloadStatusEverySoManyStripes == 0)
            {
                return new OverloadHandling.OverloadHandlerNoCheck { Settings = settings };
            }
            if (settings.CheckOverloadStatusEverySoManyStripes == 1)
            {
                return new OverloadHandling.OverloadHandlerAlwaysActive { Settings = settings };
            }

            return new OverloadHandling.OverloadHandlerActiveEverySoManyStripes { Settings = settings };
        }

        /// <summary>
        /// WaitForImage's recovery path passes true and frees the buffers without unlocking them
        /// first.
        /// </summary>
        private void ClearBuffers(bool suppressUnlock = false)
        {
            if (!suppressUnlock)
            {
                UnlockAllBuffers();   // Unlock all buffers       
            }

            Memory.FreeCaptureBuffers(this);
        }

        /// <summary>
        /// Returns the number of buffers not currently queued with the driver, together with the
        /// total. For example, with 10 buffers and 7 queued it returns (3, 10).
        /// </summary>
        public (int, int) GetCameraBufferStatus()
        {
            var attachedRequests = m_numberOfBuffers - m_attachedRequestsCount;
            return (attachedRequests, m_numberOfBuffers);
        }
        #endregion

        private class DefaultOverloadHandlerSettings : IOverloadHandlerSettings
        {
            #region Implementation of INotifyPropertyChanged

            public event PropertyChangedEventHandler PropertyChanged = delegate { };

            #endregion

            public bool DriverSkipOverloadFramesEnabled => true;

            public int CheckOverloadStatusEverySoManyStripes { get; set; }

            public double MaximumCameraBufferFillStatusPercentageBeforeStopProcessingImages { get; set; } = 0.2;

            public int MaximumNumberOfRequestsInUseBeforeStartProcessingImagesAgain { get; set; } = 2;
        }

        ~Camera()
        {
        }
    }
}

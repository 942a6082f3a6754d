/*
 * Drives a digital-input card's interrupt channels from the shared static Settings. Initialize
 * resolves the required services and opens the device. It then sizes the pin-config list to the
 * interrupt channels, programs each channel's edge and enable state and starts snapping; the
 * card's Interrupt event goes to OnInterrupt. Afterwards, handlers on Settings, its PinConfigs
 * collection and each pin config stop snapping, reprogram channels and restart when the enabled
 * flag, the set of pins, or a pin's Enabled or Trigger changes.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows.Threading;
using Automation.BDaq;
using NLog;
using AuxiliaryFunctions.Extensions;
using JalbeNix.ServiceRegistry;
using JalbeNix.Serialization.Xml;
using JalbeNix.Signaling.Interface;
using JalbeNix.TelnetCommandServer;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeContracts.Inspection;
using TubeWpfControls;
using TubeRecorder;


namespace JalbeNix.DigitalInput
{
    public static partial class DigitalInput
    {
        /// <summary>
        /// Initialize keeps its PinConfigs count equal to the device's interrupt channel count, or
        /// pads it to PINCOUNT when no device could be opened.
        /// </summary>
        public static DigitalInputSettings Settings = new DigitalInputSettings();

        private const int PINCOUNT = 8;

        /// <summary>
        /// Null until Initialize opens the device, and null again after a failed open or
        /// Uninitialize; each hardware helper below does nothing while it is null.
        /// </summary>
        private static InstantDiCtrl s_DigitalInputControl;
        private static Logger log = LogManager.GetCurrentClassLogger();

        private static Dispatcher s_Dispatcher = Dispatcher.CurrentDispatcher;

        private static ICameraInfoService s_CameraInfoService;
        private static ISignalQueueSettings s_SignalQueueSettings;
        private static IDefectQueueService s_DefectQueueService;
        private static IInspectionService s_InspectionService;
        private static DefectFileService s_DefectFileService;

        /// <summary>
        /// The body runs only while no control exists. Each required service or settings object is
        /// looked up first, and a missing one throws before any hardware is touched.
        /// </summary>
        public static void Initialize()
        {
            if (s_DigitalInputControl == null)
            {

                CustomXmlDeserializer.AddTypeMapping<PinConfig>(typeof(IPinConfig));

                s_DefectFileService = ServiceExtensions.Services[ServiceType.DefectFileService] as DefectFileService;
                if (s_DefectFileService == null)
                {
                    throw new Exception("DefectFileService not found!");
                }
                s_InspectionService = ServiceExtensions.Services[ServiceType.Inspection] as IInspectionService;
                if (s_InspectionService == null)
                {
                    throw new Exception("InspectionService not found!");
                }
                s_CameraInfoService = ServiceExtensions.Services[ServiceType.CameraInfo] as ICameraInfoService;
                if (s_CameraInfoService == null)
                {
                    throw new Exception("CameraInfoService not found!");
                }
                s_SignalQueueSettings = ServiceExtensions.Settings[SettingsType.SignalQueue] as ISignalQueueSettings;
                if (s_SignalQueueSettings == null)
                {
                    throw new Exception("SignalQueueSettings not found!");
                }

                s_DefectQueueService = ServiceExtensions.Services[ServiceType.DefectQueue] as IDefectQueueService;
                if (s_DefectQueueService == null)
                {
                    throw new Exception("DefectQueueService not found!");
                }


                // Settings are registered only when a settings service is present; unlike the
                // services above, its absence is not an error.
                if (ServiceExtensions.Services[ServiceType.SettingsService] as ISettingsService != null)
                {
                    Settings.Register();
                }

                // Initialize the digital in control using the selected device in the settings
                s_DigitalInputControl = new InstantDiCtrl();
                // Subscribed before the device is selected, so the handler is in place before
                // SnapStart can raise an interrupt.
                s_DigitalInputControl.Interrupt += OnInterrupt;
                try
                {
                    s_DigitalInputControl.SelectedDevice = new DeviceInformation(Settings.DeviceIndex);
                    DiintChannel[] diIntChannel = s_DigitalInputControl.DiintChannels;

                    // Make sure there is enough pin configs depending on the available device
                    if (diIntChannel.Length > Settings.PinConfigs.Count)
                    {
                        for (int i = Settings.PinConfigs.Count; i < diIntChannel.Length; i++)
                        {
                            Settings.PinConfigs.Add(new PinConfig(i));
                        }
                    }
                    else
                    {
                        for (int i = Settings.PinConfigs.Count- 1; i >= diIntChannel.Length; i--)
                        {
                            Settings.PinConfigs.RemoveAt(i);
                        }
                    }
                    if (diIntChannel == null)
                        throw new Exception("The device doesn't support DI channel interrupt!");

                    // Channels are programmed before SnapStart, so the first interrupts already
                    // use the configured edges. When input is disabled, the control stays open but
                    // idle until the Enabled setting turns on.
                    if (Settings.Enabled)
                    {
                        ConfigChannels();

                        var intErr = s_DigitalInputControl.SnapStart();
                        if (BioFailed(intErr))
                            throw new Exception(
                                    string.Format("Couldn't start listening for Digital Input interrupts! {0}", intErr));
                    }
                }
                catch
                {
                    s_DigitalInputControl.Dispose();
                    s_DigitalInputControl = null;
                    if (!Debugger.IsAttached)
                    {
                        throw;
                    }
                }

                // Created whether or not the device opened.
                new FakeInputSignalCommand();

                // Without a device, the list is padded up to PINCOUNT entries; a longer list is
                // left as is.
                if (s_DigitalInputControl == null)
                {
                    for (int i = Settings.PinConfigs.Count; i < PINCOUNT; i++)
                    {
                        Settings.PinConfigs.Add(new PinConfig(i));
                    }
                }
                // Existing pin configs get the change handler here; configs added later are hooked
                // by PinConfigs_CollectionChanged.
                foreach (var pinConfig in Settings.PinConfigs)
                {
                    if (pinConfig != null)
                    {
                        var p = pinConfig as INotifyPropertyChanged;
                        if (p != null)
                        {
                            p.PropertyChanged += PinConfigChanged;
                        }
                    }
                }
                Settings.PinConfigs.CollectionChanged += PinConfigs_CollectionChanged;

                Settings.PropertyChanged += OnSettingsChanged;


            }
        }

        /// <summary>
        /// Only Enabled matters here. Turning it on reprograms every channel and then starts
        /// snapping; turning it off only stops snapping and leaves the channel settings on the
        /// card.
        /// </summary>
        private static void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Enabled")
			{
				if (Settings.Enabled)
				{
					ConfigChannels();
                    SnapStart();
				}
				else
				{
                    SnapStop();
				}
			}
		}

		/// <summary>
		/// Removed items lose the pin handler and added items gain it. The -= before += keeps an
		/// already subscribed item from getting the event twice. While input is enabled, all
		/// channels are then reprogrammed with snapping stopped.
		/// </summary>
		private static void PinConfigs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
			{
				foreach (var oldItem in e.OldItems)
				{
					if (oldItem != null)
					{
						var p = oldItem as INotifyPropertyChanged;
						if (p != null)
						{
                            p.PropertyChanged -= PinConfigChanged;
						}
					}
				}
			}
			if (e.NewItems != null)
			{
				foreach (var newItem in e.NewItems)
				{
					if (newItem != null)
					{
						var p = newItem as INotifyPropertyChanged;
						if (p != null)
						{
                            p.PropertyChanged -= PinConfigChanged;
                            p.PropertyChanged += PinConfigChanged;
						}
					}
				}
			}
			if (Settings.Enabled)
			{
				SnapStop();
				ConfigChannels();
				SnapStart();
			}
		}

		/// <summary>
		/// Unlike in Initialize, start and stop failures here are only logged, not thrown out of
		/// the change handlers.
		/// </summary>
		private static void SnapStart()
		{
            if (s_DigitalInputControl != null)
            {
                var err = s_DigitalInputControl.SnapStart();
                if (BioFailed(err))
                {
                    log.Error("Couldn't start snapping: {0}", err);
                }
            }
		}

		private static void SnapStop()
		{
            if (s_DigitalInputControl != null)
            {
                var err = s_DigitalInputControl.SnapStop();
                if (BioFailed(err))
                {
                    log.Warn("Unexpected error when stopping snap: {0}", err);
                }
            }
		}

        /// <summary>
        /// Function or Channel changes do not touch the hardware. Only Enabled and Trigger
        /// reprogram the sender's channel, and only while input is enabled globally.
        /// </summary>
        private static void PinConfigChanged(object sender, PropertyChangedEventArgs e)
        {
			if (e.PropertyName == "Enabled" || e.PropertyName == "Trigger")
			{
				if (Settings.Enabled)
				{
					SnapStop();
					ConfigChannel(sender as PinConfig);
					SnapStart();
				}
			}
        }

        private static void ConfigChannels()
        {
            for (int i = 0; i < Settings.PinConfigs.Count; i++)
            {
                ConfigChannel(Settings.PinConfigs[i]);
            }
        }

        /// <summary>
        /// config.Channel must be a valid index into DiintChannels; an out-of-range channel throws
        /// from the array access.
        /// </summary>
        private static void ConfigChannel(IPinConfig config)
        {
            if (s_DigitalInputControl != null)
            {
                var diChannel = s_DigitalInputControl.DiintChannels[config.Channel];
                diChannel.TrigEdge = TriggersToActiveSignal(config.Trigger);
                diChannel.Enabled = config.Enabled;
            }
        }

        /// <summary>
        /// Any trigger other than FallingEdge or BothEdges, including unlisted values, maps to
        /// RisingEdge.
        /// </summary>
        private static ActiveSignal TriggersToActiveSignal(Triggers trigger)
        {
            switch(trigger)
            {
                case Triggers.FallingEdge:
                    return ActiveSignal.FallingEdge;
                case Triggers.BothEdges:
                    return ActiveSignal.BothEdge;
                case Triggers.RisingEdge:
                default:
                    return ActiveSignal.RisingEdge;
            }
        }

        /// <summary>
        /// Channels are disabled before SnapStop, and the control is disposed and nulled last,
        /// which lets a later Initialize run its body again.
        /// </summary>
        public static void Uninitialize()
        {
            if (s_DigitalInputControl != null)
            {
                foreach (var diIntChannel in s_DigitalInputControl.DiintChannels)
                {
                    diIntChannel.Enabled = false;
                }

                var err = s_DigitalInputControl.SnapStop();
                if (BioFailed(err))
                {
                    log.Warn("Error stopping DigitalInputControl: {0}", err);
                }
                s_DigitalInputControl.Dispose();
                s_DigitalInputControl = null;
            }
        }

        /// <summary>
        /// Only codes ordered from ErrorHandleNotValid up to just below Success count as failures;
        /// Success and any code outside that range pass.
        /// </summary>
        private static bool BioFailed(ErrorCode err)
        {
            return err < ErrorCode.Success && err >= ErrorCode.ErrorHandleNotValid;
        }
    }

}

/*
 * Runs the per-frame scan work for the stripe cameras and the traversing camera on top of a base
 * camera thread. A stripe frame may be overwritten with emergency defect fill and recorded. It is
 * then either passed to ProcessCameraStripes, or unlocked straight away with only its timestamp
 * kept. ProcessCameraStripes reads the sync LED code from the master stripe, queues corrected
 * trigger positions, and hands the frame to a LineCounterQueue that copies stripes through
 * StoreStripes and finishes with PostProcessStripes. A traversing-camera frame is copied into a
 * ring of locked buffers, may relocate its registration zone, and is registered against a
 * reference image to shift the trigger offset. Stepper-motor events set volatile flags that the
 * frame handler reads and clears, settings events refresh the mirror fields, and
 * StartCameraThread/StopCameraThread subscribe and unsubscribe the machine-stop handler that
 * submits the pending inspection task.
 */
using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;
using JalbeNix.ServiceRegistry;
using Native;
using NLog;
using Brilato.Core;
using Brilato.Core.ImageProcessing;
using Brilato.Core.ImageTransfer;
using Brilato.Core.SystemSettings;
using nqEdgeDetect;
using PerformanceMonitoring;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using TubeHardware;
using TubeSystem.CameraLiveStream;
using TubeContracts.Configuration;
using TubeContracts.Configuration.EagleView;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeSystem;
using TubeTraverse;
using IWebViewingSettings = Brilato.Core.IWebViewingSettings;
using ServiceRegistry = JalbeNix.ServiceRegistry;
using Size = System.Drawing.Size;

namespace TubeScan
{
	/// <summary>
	///  This class also runs the scan logic during tube scanning. Some scanning logic could not be put in the GUI code.
	/// </summary>
	class uEyeScanThreadClass : uEyeThreadClass
	{
		#region Properties

		/// <summary>
		/// Created with a null user state, so it captures the synchronization context current when
		/// the instance is built; doEventUpdateInfos posts through it so the info event runs on
		/// that context, and it is completed once the stripe cameras report stopped.
		/// </summary>
		private readonly AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
		/// <summary>
		/// Consecutive registration failures; reset when a reference is taken or a registration
		/// passes, and reaching the configured limit sets TakeReferenceImage for the next frame.
		/// </summary>
		private int numberOfRegistrationQualityFails;
		/// <summary>
		/// Initialized by InitializeAveragingTask and used in the traversing-camera frame handler
		/// both to find the registration X position and to check similarity against the reference.
		/// </summary>
		private readonly AreaDetectAveraging averagingTask = new AreaDetectAveraging();
		private readonly ICameraInfoService m_inspectionService = ServiceRegistry.ServiceExtensions.Services[ServiceType.CameraInfo] as ICameraInfoService;
		// Conditions to signal an image
		private volatile bool stepperMotorStarted;
		private volatile bool stepperMotorStopped;
		/// <summary>
		/// Requests one new reference image; cleared by every frame that obtains a buffer, whether
		/// or not the request was honoured.
		/// </summary>
		private volatile bool traversingCameraForceTakeNewReferenceImage;
		private static readonly NLog.Logger log;

		/// <summary>
		/// Looks the settings object up in the registry on every access instead of keeping a copy.
		/// </summary>
		private static IWebViewingSettings WebViewingSetting
		{
			get
			{
				return ServiceRegistry.ServiceExtensions.Settings[SettingsType.WebViewingSettings] as IWebViewingSettings;
			}
		}

		/// <summary>
		/// Static and assigned once in the static constructor, so every instance shares the same
		/// settings objects.
		/// </summary>
		private static readonly IEagleViewCameraImage m_EagleViewSettings;
		private static readonly ISyncLeds m_EagleViewSyncLedsSettings;
		private readonly HardwareSettings m_HardwareSettings = (ServiceRegistry.ServiceExtensions.Settings[SettingsType.Hardware] as HardwareSettings);
		private readonly StripeCameraSettings m_StripeCameraSettings =
			ServiceRegistry.ServiceExtensions.Settings[SettingsType.StripeCameraSettings] as StripeCameraSettings;

		private readonly TubeContracts.Configuration.IImageAcquisitionSettings m_ImageAcquisitionSettings =
			ServiceRegistry.ServiceExtensions.Settings[SettingsType.ImageAcquisitionSettings] as IImageAcquisitionSettings;
		private readonly IScanModeInspectionSetting m_ScanModeInspectionSettings =
			ServiceRegistry.ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;
		/// <summary>
		/// The delegate lets the context read the master camera's current saturation when it builds
		/// its copy strategy; UpdateStrategy is called again when the cameras open.
		/// </summary>
		private readonly CopyStripeContext m_copyStripeContext = new CopyStripeContext(() => StripeCameraControl.Instance.MasterSaturation);
		private readonly IInspectionSettings m_InspectionSettings = ServiceRegistry.ServiceExtensions.Settings[SettingsType.Inspection] as IInspectionSettings;
		private readonly IStatisticsInputService m_StatisticsService = ServiceRegistry.ServiceExtensions.Services[ServiceType.StatisticsService] as IStatisticsInputService;

		#endregion

		#region Local Properties

		// Clear type static constructor. The runtime initializes the class before the first access. Thread safe.
		static uEyeScanThreadClass()
		{
			m_EagleViewSettings =
				ServiceRegistry.ServiceExtensions.Settings[SettingsType.EagleViewCameraImage] as IEagleViewCameraImage;
			m_EagleViewSyncLedsSettings =
				ServiceRegistry.ServiceExtensions.Settings[SettingsType.EagleViewSyncLeds] as ISyncLeds;
			log = LogManager.GetCurrentClassLogger();
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Builds the inspection task and queue only; without base stepper settings, the
		/// performance measures, the settings subscriptions and the sync LED averager are not set
		/// up here.
		/// </summary>
		private uEyeScanThreadClass()
		{
			nextInspectionTask = CreateInspectionTask();

			// The store callback reads stripedBitmapRingBufferSnapshot when it is invoked, not
			// when the queue is built, because the lambda captures the instance; copy tasks go to
			// SequentialTasks and PostProcessStripes runs after each copy.
			m_LineCounterQueue = new LineCounterQueue(LineCounterQueuePriority, CopyThreadCount, NumberOfStripeCamerasExpected,
													  (l, p) => StoreStripes(stripedBitmapRingBufferSnapshot, l, p),
													  x => SequentialTasks.ConcurrentTasks.Add(x),
													  PostProcessStripes);
		}

		public uEyeScanThreadClass(IStepperMotorConfiguration stepperMotorSettings)
			: base(stepperMotorSettings)
		{
			nextInspectionTask = CreateInspectionTask();

			m_LineCounterQueue = new LineCounterQueue(LineCounterQueuePriority, CopyThreadCount, NumberOfStripeCamerasExpected,
													  (l, p) => StoreStripes(stripedBitmapRingBufferSnapshot, l, p),
													  x => SequentialTasks.ConcurrentTasks.Add(x),
													  PostProcessStripes);

			// Each measure after the first passes the name of an earlier measure as its last
			// argument, so the store and post-process times are registered alongside "Process
			// Camera Frame Time".
			var performanceMonitoringService =
				ServiceRegistry.ServiceExtensions.Services[ServiceType.PerformanceMonitoringService] as IPerformanceMonitoringService;

			// When the monitoring service is absent, none of the measure fields is assigned.
			if (performanceMonitoringService != null)
			{
				m_ProcessCameraFrameTimeMeasure = performanceMonitoringService.GetMeasure(MeasureType.CalculationTimeMicroSecond,
																								"Process Camera Frame Time",
																								"µs", 1e6);
				m_StoreStripeTimeMeasure = performanceMonitoringService.GetMeasure(MeasureType.CalculationTimeMicroSecond,
																						"Store Stripe Time", "µs", 1e6,
																						null, "Process Camera Frame Time");
				m_CameraStripeCount = performanceMonitoringService.GetMeasure(MeasureType.ElementCount, "Camera Stripe Count",
																					"Stripes/s", 1,
																					null, "Store Stripe Time");
				m_StoreEVStripeTimeMeasure = performanceMonitoringService.GetMeasure(MeasureType.CalculationTimeMicroSecond,
																						"Store EagleView Stripe Time", "µs", 1e6,
																						null, "Process Camera Frame Time");
				m_PostProcessStripeTimeMeasure = performanceMonitoringService.GetMeasure(MeasureType.CalculationTimeMicroSecond,
																							"Post Process Stripe Time", "µs", 1e6,
																							null, "Process Camera Frame Time");
			}
			// A weak event subscription, so the settings object does not keep this thread object
			// alive; the current mirror values are copied once here and later changes arrive
			// through OnWebViewChanged.
			WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(WebViewingSetting, "PropertyChanged",
																						   OnWebViewChanged);
			m_MirrorUpDown = WebViewingSetting.MirrorUpDown;
			m_MirrorLeftRight = WebViewingSetting.MirrorLeftRight;
			m_TraversingCameraOppositeYOrientations = WebViewingSetting.TraversingCameraOppositeYOrientations;
			m_TraversingCameraMirrorUpDown = WebViewingSetting.TraversingCameraMirrorUpDown;
			m_IsTCGuiSimulation = CommandLineParser.Arguments.Instance["TcGuiSimulation"].IsSet;
			// Averages the sync LED offset over a sliding window whose size follows the setting,
			// and MaxCount is updated when that setting changes.
			m_syncLedOffset = new AverageBuilder(m_EagleViewSyncLedsSettings.SyncLedOffsetAveragingElementCount);
			m_EagleViewSyncLedsSettings.SyncLedOffsetAveragingElementCountChanged += OnSyncLedOffsetAveragingElementCountChanged;
		}

		private void OnSyncLedOffsetAveragingElementCountChanged()
		{
			m_syncLedOffset.MaxCount = m_EagleViewSyncLedsSettings.SyncLedOffsetAveragingElementCount;
		}

		#endregion

		#region Methods

		/// <summary>
		/// The line counter queue runs at the same priority as this camera thread.
		/// </summary>
		private ThreadPriority LineCounterQueuePriority { get { return threadPriority; } }

		/// <summary>
		/// The queue priority is only changed when the base class accepted the new priority, and
		/// the result mirrors the base result.
		/// </summary>
		public override bool SetThreadPriority(ThreadPriority newPrio)
		{
			if (base.SetThreadPriority(newPrio))
			{
				m_LineCounterQueue.SetPriority(LineCounterQueuePriority);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Copies only the changed flag from the sender; any other property name is ignored.
		/// </summary>
		private void OnWebViewChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "MirrorUpDown":
					{
						m_MirrorUpDown = (sender as IWebViewingSettings).MirrorUpDown;
						break;
					}

				case "MirrorLeftRight":
					{
						m_MirrorLeftRight = (sender as IWebViewingSettings).MirrorLeftRight;
						break;
					}

				case "TraversingCameraOppositeYOrientations":
					{
						m_TraversingCameraOppositeYOrientations = (sender as IWebViewingSettings).TraversingCameraOppositeYOrientations;
						break;
					}

				case "TraversingCameraMirrorUpDown":
					{
						m_TraversingCameraMirrorUpDown = (sender as IWebViewingSettings).TraversingCameraMirrorUpDown;
						break;
					}
			}
		}

		public override void StartCameraThread()
		{
			base.StartCameraThread();
			// Subscribed after the base thread starts; StopCameraThread unsubscribes before
			// stopping the base so no machine-stop submission races the shutdown.
			m_inspectionService.MachineStopped += OnMachineStopped;
		}

		/// <summary>
		/// The stripe copy follows the cameras' colour mode, chosen before their first stripe.
		/// </summary>
		protected override void doEventCamerasOpened()
		{
			UpdateCopyStripeStrategy();
		}

		private void OnMachineStopped(object sender, CameraStripeEventArgs args)
		{
			SendInspectionTask();
		}

		public override void StopCameraThread(out bool isTraversingCameraStopped, out bool isStripeCameraStopped, bool aResetAllActiveSingnals)
		{
			// Unsubscribing first ensures no inspection task is submitted while the cameras are
			// being stopped.
			m_inspectionService.MachineStopped -= OnMachineStopped;
			base.StopCameraThread(out isTraversingCameraStopped, out isStripeCameraStopped, aResetAllActiveSingnals);
			// No more infos are posted: the context learns that the operation has ended.
			if (isStripeCameraStopped)
				asyncOp.OperationCompleted();
		}

		protected override void doEventUpdateInfos()
		{
			// Post is asynchronous, so the update runs later on the captured context; the 2 ms
			// sleep gives that context a chance to run between updates.
			asyncOp.Post(obj => SystemProvider.Instance.RaiseUpdateInfosEvent(), null);
			Thread.Sleep(2);
		}

		/// <summary>
		/// Repeat height over stripe height in lines; for example 3000 corrected repeat lines over
		/// 1000 stripe lines gives 3.0.
		/// </summary>
		public double CameraRepeatHeightCorrectedVsCameraStripeHeightRatio
		{
			get
			{
				return m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines /
						(double)m_ScanModeInspectionSettings.CameraStripeHeight_lines;
			}
		}

		/// <summary>
		/// With a ratio of 3, counts 0, 3, 6 give a fractional part of 0, which is below 1/3, while
		/// counts 1 and 2 give 1/3 and 2/3, so one real shot fires per repeat.
		/// </summary>
		protected override void triggerTraversingCamera()
		{
			// Does a real traversing camera shot need to occur during stripe inspection in simulation mode?
			double imageTooFarBehind = TriggersSinceLastMachineStopCounter / CameraRepeatHeightCorrectedVsCameraStripeHeightRatio;
			if (ForceUseRealTraversingCameraDuringSimulation &&
				imageTooFarBehind - Math.Floor(imageTooFarBehind) < 1.0 / CameraRepeatHeightCorrectedVsCameraStripeHeightRatio)
			{
				// Fire!
				TraversingCameraForceTrigger.Set();
			}
		}

		/// <summary>
		/// Does nothing unless a traversing camera is expected; the X margins come from the
		/// midpoint distances, the Y margins from the settings' skip margin.
		/// </summary>
		public void InitializeAveragingTask()
		{
			if (!TraversingCameraExpected)
			{
				return;
			}

			var eagleViewCameraImage = m_EagleViewSettings;
			var stabilization = eagleViewCameraImage.Stabilization;
			var cameraImageWidth = eagleViewCameraImage.ImageWidth;
			Size cameraImageSize = new Size(stabilization.AveragingGridElementWidth, stabilization.AveragingGridElementHeight);

			int halfCameraImageWidth = cameraImageWidth >> 1;

			ISkipMargin skipMargin = stabilization.SkipMargin;
			// Example: width 1280 gives half 640, so LeftFromMidpointPx 200 becomes left
			// coordinate 440 and RightFromMidpointPx 200 becomes right coordinate 840.
			var leftDist = LeftMidDistToCoordinate(stabilization.SearchAreaParameters.LeftFromMidpointPx, halfCameraImageWidth);
			var rightDist = RightMidDistToCoordinate(stabilization.SearchAreaParameters.RightFromMidpointPx, halfCameraImageWidth);
			int skipLeft;
			int skipRight;
			CoordinatesToMarginsX(leftDist, rightDist, cameraImageSize, cameraImageWidth, out skipLeft, out skipRight);
			averagingTask.Initialize(skipLeft, skipMargin.Top, skipRight, skipMargin.Bottom, cameraImageSize,
									  eagleViewCameraImage.ImageWidth, eagleViewCameraImage.ImageHeight, false);
		}

		public void UpdateCopyStripeStrategy()
		{
			// Re-reads the master saturation so the stripe copy strategy matches the cameras'
			// current colour mode.
			m_copyStripeContext?.UpdateStrategy(StripeCameraControl.Instance.MasterSaturation);
		}

		/// <summary>
		/// Turns a left and a right X coordinate into left and right skip margins for the averaging
		/// grid, falling back to a centred window one grid element wide when the coordinates are
		/// unusable.
		/// </summary>
		private static void CoordinatesToMarginsX(int left, int right, Size gridElementSize, int imageWidth, out int marginLeft, out int marginRight)
		{
			// Half of the grid width rounded up, so a width of 65 gives 33.
			int halfGrid = (gridElementSize.Width + 1) >> 1;
			int halfWidth = imageWidth >> 1;
			int distance = right - left;

			// Example for a valid pair: width 1280, grid width 64, left 440, right 840 gives
			// distance 400, which lies between 64 and 1216, so the margins become 440 and 440.
			if (left < 0 || right < 20
				|| left >= imageWidth - gridElementSize.Width
				|| right >= imageWidth
				|| distance < gridElementSize.Width
				|| distance > imageWidth - gridElementSize.Width)
			{
				//
				// Either left and/or right lie outside of the image
				//
				marginLeft = marginRight = halfWidth - halfGrid;
			}
			else
			{
				marginLeft = left;
				marginRight = imageWidth - right;
			}
		}

		/// <summary>
		/// Converts a distance left of the image midpoint into an absolute X coordinate.
		/// </summary>
		private static int LeftMidDistToCoordinate(int midLeftPx, int imageWidthHalf)
		{
			return imageWidthHalf - midLeftPx;
		}

		/// <summary>
		/// Converts a distance right of the image midpoint into an absolute X coordinate.
		/// </summary>
		private static int RightMidDistToCoordinate(int midRightPx, int imageWidthHalf)
		{
			return imageWidthHalf + midRightPx;
		}

		/// <summary>
		/// Handles one stripe frame from all stripe cameras; the frame-time measure spans the
		/// defect fill, the recording and the processing or unlock.
		/// </summary>
		protected override void doEventCameraFrame(CamLineCounters lineInfo)
		{
			m_ProcessCameraFrameTimeMeasure.StartMeasure();
			if (mEmergencyGenerateDefects > 0)
			{
				// The counter drops once per camera stripe, so one frame consumes as many pending
				// defects as there are cameras.
				foreach (var ptr in lineInfo.Counters.Select(c => c.Stripe.Data))
				{
					nqImaging.FillStripe(ptr, m_StripeCameraSettings.StripeCameraSensorWidthPX, 1, lineInfo.StripeLines + 1);

					mEmergencyGenerateDefects--;
				}
			}
			// Records every camera's stripe, with camera 0's skip lines and copy start; the sync
			// LED state recorded is the one read for the previous frame, because this frame's
			// state is only read later in ProcessCameraStripes.
			if (CameraStreamWriter.Instance.IsRecordingOn)
			{
				CameraStreamWriter.Instance.Record(
					lineInfo.Counters.Select(c => c.Stripe.Data).ToArray(),
					lineInfo.StripeLines,
					tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe[0],
					lineInfo.Counters[0].CopyStart,
					syncLedsState, syncLedsStateError);
			}
			// In live-without-inspection mode nothing is copied: the frame's buffers are released
			// at once and only the timestamp reaches the statistics.
			if (tsProductionData.Instance.CaptureOnly != (int)CaptureState.LiveNoInspection)
				ProcessCameraStripes(lineInfo);
			else
			{
				lineInfo.Unlock();
				m_StatisticsService.FillTimeStamps((ulong)lineInfo.TimeStamp);
			}
			m_ProcessCameraFrameTimeMeasure.StopMeasure();
		}

		public override void doSynchroniseStatisticCounters()
		{
			m_StatisticsService.SynchroniseStatisticCounters(NumberOfStripeCamerasExpected);
		}

		public override void doResetSpeedStatistic()
		{
			m_StatisticsService.ResetAverageMachineSpeedStatistic();
		}

		protected override double GetCurrentSpeed_m_per_sec()
		{
			return m_StatisticsService.AverageMachineSpeed_m_per_sec;
		}

		/// <summary>
		/// In simulation the minimum speed is 0; otherwise 0.8333… m/s, which is 50 m divided by 60
		/// s.
		/// </summary>
		protected override double GetMinSpeedMissedTriggerDetect_m_per_sec()
		{
			if (CommandLineParser.UseSimArg.UseSimulation)
				return 0;
			return 0.8333333333333334;//50 m/min
		}

		/// <summary>
		/// Paired with doEventTraversingCameraThreadFinished, which removes the same three
		/// handlers.
		/// </summary>
		protected override void doEventTraversingCameraThreadInitialized()
		{
			SystemProvider.Instance.TraversingCamera.StepperMotorStarted += TraversingCamera_StepperMotorStarted;
			SystemProvider.Instance.TraversingCamera.StepperMotorStopped += TraversingCamera_StepperMotorStopped;
			SystemProvider.Instance.TraversingCamera.ForceTakeNewReferenceImage += TraversingCamera_ForceTakeNewReferenceImage;
		}

		protected override void doEventTraversingCameraThreadFinished()
		{
			SystemProvider.Instance.TraversingCamera.StepperMotorStarted -= TraversingCamera_StepperMotorStarted;
			SystemProvider.Instance.TraversingCamera.StepperMotorStopped -= TraversingCamera_StepperMotorStopped;
			SystemProvider.Instance.TraversingCamera.ForceTakeNewReferenceImage -= TraversingCamera_ForceTakeNewReferenceImage;
		}

		private void TraversingCamera_StepperMotorStopped(double currentPositionInMm)
		{
			stepperMotorStopped = true;
		}

		private void TraversingCamera_StepperMotorStarted(double targetPositionInMm)
		{
			stepperMotorStarted = true;
		}

		private void TraversingCamera_ForceTakeNewReferenceImage()
		{
			traversingCameraForceTakeNewReferenceImage = true;
		}

		/// <summary>
		/// Copies the traversing-camera image into the next free ring buffer, may relocate the
		/// registration zone, computes partial line averages, and registers the image against the
		/// reference to correct the trigger offset.
		/// </summary>
		protected override void doEventTraversingCameraFrame(IntPtr lastImage)
		{
			//
			// Make registration
			//
			bool firstImage = stepperMotorStopped;
			// The motor flags are read once so the whole frame uses one consistent view; they are
			// cleared only after a successful computation with firstImage set.
			bool restart = stepperMotorStarted;
			tsTCProductionData.Instance.IncrementNumberOfImages();
			uint numLoops = 0;
			bool locked = false;
			// Starts at the slot after the last used one, wrapping modulo the buffer count; for
			// example with 4 buffers, last index 3 gives 0.
			var newIndex = (lastTraversingCameraImageIndex + 1) % m_EagleViewSettings.NumberOfTubeScanImageBuffers;
			// Each busy slot is skipped with a non-blocking write-lock attempt, so at most one
			// pass over the buffers is made before giving up.
			while (!locked && numLoops < m_EagleViewSettings.NumberOfTubeScanImageBuffers)
			{
				// Wait until the next buffer is free for processing
				locked = tsMemory.Instance.TraversingCameraImageReaderWriterLockSlims[newIndex].TryEnterWriteLock(0);
				if (locked)
				{
					try
					{
						// The write lock is held only for the copy; later steps take read locks so
						// other readers of the same buffer can proceed.
						tsMemory.Instance.TraversingCameraImages[newIndex].FromIntPtr(lastImage);
					}
					finally
					{
						tsMemory.Instance.TraversingCameraImageReaderWriterLockSlims[newIndex].ExitWriteLock();
					}

					int width = m_EagleViewSettings.ImageWidth;
					int height = m_EagleViewSettings.ImageHeight;

					// && binds before ||, so this is (forced and not restarting the motor) or
					// (motor restarted and now stopped), the latter taking a reference at the new
					// position.
					bool forceTakeNewReferenceImage = traversingCameraForceTakeNewReferenceImage && !restart || restart && firstImage;
					// While the motor has started and no stop has arrived, neither a reference nor
					// stabilization is used.
					bool restarting = restart && !firstImage;
					this.traversingCameraForceTakeNewReferenceImage = false;
					bool takeReferenceImage = tsTCProductionData.Instance.TakeReferenceImage || (forceTakeNewReferenceImage && !restarting);
					bool imageStabilization = tsTCProductionData.Instance.ImageStabilizationEnabled && !restarting;

					//
					// Locate the registration zone dynamically
					//
					var theReaderWriterLockSlim = tsMemory.Instance.TraversingCameraImageReaderWriterLockSlims[newIndex];
					var theBuffer = tsMemory.Instance.TraversingCameraImages[newIndex];
					bool allowDynamic = m_EagleViewSettings.Stabilization.AllowDynamicCalculationOfYRegistrationZone;
					bool usingAveraging = m_EagleViewSettings.Stabilization.DynamicXOffsetCalculationMethodAveragingEnabled;
					double minRegistrationQuality = m_EagleViewSettings.Stabilization.MinRegistrationQuality;
					uint localRegistrationPatternPosX;
					int localRegistrationPatternPosY;
					int parStartIndex;
					// The registration zone is only relocated when a reference image is about to
					// be taken.
					if (allowDynamic && takeReferenceImage)
					{
						if (!usingAveraging)
						{
							var halfCameraImageWidth = m_EagleViewSettings.ImageWidth>>1;
							// The margins are written back into the shared settings; for example
							// width 1280 with LeftFromMidpointPx 700 gives 640 − 700 = −60, which
							// the next check clamps.
							m_EagleViewSettings.Stabilization.SkipMargin.Left = halfCameraImageWidth - m_EagleViewSettings.Stabilization.SearchAreaParameters.LeftFromMidpointPx;
							m_EagleViewSettings.Stabilization.SkipMargin.Right = halfCameraImageWidth - m_EagleViewSettings.Stabilization.SearchAreaParameters.RightFromMidpointPx;
							// A negative margin is clamped to 0 and the midpoint distance is set
							// to half the width, so the settings stay consistent with the full
							// image side.
							if (m_EagleViewSettings.Stabilization.SkipMargin.Left < 0)
							{
								m_EagleViewSettings.Stabilization.SkipMargin.Left = 0;
								m_EagleViewSettings.Stabilization.SearchAreaParameters.LeftFromMidpointPx = halfCameraImageWidth;
							}

							if (m_EagleViewSettings.Stabilization.SkipMargin.Right < 0)
							{
								m_EagleViewSettings.Stabilization.SkipMargin.Right = 0;
								m_EagleViewSettings.Stabilization.SearchAreaParameters.RightFromMidpointPx = halfCameraImageWidth;
							}
						}
						try
						{
							// Make sure it's a complete image, not defragmented.
							if (theReaderWriterLockSlim.TryEnterReadLock(0))
							{
								var inspImg = theBuffer;
								// The whole image is marked in use so the search covers every row
								// and column.
								inspImg.ColumnsInUse = inspImg.Width;
								inspImg.RowsInUse = inspImg.Height;
								if (usingAveraging)
								{
									averagingTask.DoOptimizeXPosition = m_EagleViewSettings.Stabilization.AveragingOptimizeXPosition;
									averagingTask.AllowedQualityLossPercentage = m_EagleViewSettings.Stabilization.AveragingOptimizeXPositionMaximumAllowedQualityLossPercentage;
									averagingTask.Run(inspImg.MemoryPtr, IntPtr.Zero, inspImg.Stride, inspImg.Width, inspImg.Height);
									// The pattern starts half a pattern width left of the best
									// area's centre, floored at 0; for example centre 600 and 200
									// columns give 500, centre 80 gives 0.
									localRegistrationPatternPosX = (uint) Math.Max(0, averagingTask.Result.BestMatchingArea.MidX() - m_EagleViewSettings.Stabilization.NumberOfColumns/2);
								}
								else
								{
									int skipLeft = m_EagleViewSettings.Stabilization.SkipMargin.Left;
									int skipRight = m_EagleViewSettings.Stabilization.SkipMargin.Right;
									int skipTop = m_EagleViewSettings.Stabilization.SkipMargin.Top;
									int skipBottom = m_EagleViewSettings.Stabilization.SkipMargin.Bottom;
									double blackLevelFraction;
									nqEdgeMathTemplate.Instance.SetParams(width, height, 256, skipLeft, skipTop, skipRight, skipBottom, 0.25, 0.75);
									EdgeMath.MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double(inspImg, nqEdgeMathTemplate.Instance.MorphBuffers,
																								 nqEdgeMathTemplate.Instance.ChannelBuffers,
																								 nqEdgeMathTemplate.Instance.TempBuffer, 256,
																								 skipLeft, skipRight, skipTop, skipBottom,
																								 out blackLevelFraction,
																								 nqEdgeMathTemplate.Instance.Ysums,
																								 nqEdgeMathTemplate.Instance.Xsums,
																								 nqEdgeMathTemplate.Lookup,
																								 nqEdgeMathTemplate.Instance.Weight_x,
																								 nqEdgeMathTemplate.Instance.Weight_y,
																								 out int maxXIndex, out parStartIndex);
									localRegistrationPatternPosX = (uint)maxXIndex;
								}
								// The result is stored in the shared settings and announced, so
								// listeners see the new registration area.
								m_EagleViewSettings.Stabilization.FirstDynamicColumn = (int)localRegistrationPatternPosX;
								SystemProvider.Instance.TraversingCamera.RaiseRegistrationAreaChangedEvent(m_EagleViewSettings.Stabilization.RegistrationArea);
							}
						}
						finally
						{
							// Checking IsReadLockHeld covers the case where TryEnterReadLock
							// failed and no lock is owned.
							if (theReaderWriterLockSlim.IsReadLockHeld)
								theReaderWriterLockSlim.ExitReadLock();
						}
					}

					//
					// Get/Update the registration zone
					localRegistrationPatternPosX = (uint) m_EagleViewSettings.Stabilization.FirstColumn;
					//
					uint localRegistrationWidth = (uint) m_EagleViewSettings.Stabilization.NumberOfColumns;
					// The X position passed here is the one read back from the settings just
					// above; the dynamic search reaches it only through what the settings object
					// returns.
					bool ret = TubeTraverse.nqTraversingCameraCode.Instance.ComputeTraversingCameraImages(
						theReaderWriterLockSlim,
						theBuffer,
						width,
						m_EagleViewSettings.Stabilization.SearchWindowHeight,
						m_EagleViewSettings.Stabilization.ReferencePatternHeight,
						ref tsTCProductionData.Instance.ReferenceImagePartialLineAverage_Length, //PartialLineAverage_ReferenceImage: Length of this buffer.
						localRegistrationPatternPosX,
						localRegistrationWidth,
						m_EagleViewSettings.Stabilization.PartialLineAverageThreshold,
						ref tsTCProductionData.Instance.LiveImagePartialLineAverage,
						imageStabilization,
						takeReferenceImage,
						ref tsTCProductionData.Instance.ReferenceImagePartialLineAverage,
						ref tsTCProductionData.Instance.LiveImagePartialLineAverage_Length,
						out parStartIndex);

					// int.MinValue marks "no registration computed" and is what listeners receive
					// when the computation fails or stabilization is off.
					int registrationYCorrectionPx = int.MinValue;
					if (ret)
					{
						// Clearing both flags here ends the restart sequence: the next frame sees
						// neither a motor start nor a stop.
						if (firstImage)
						{
							// No image stabilization for this first image.
							this.stepperMotorStopped = false;
							this.stepperMotorStarted = false;
						}
						if (takeReferenceImage)
						{
							//
							// Use this image as new reference image.
							//
							if (m_InspectionSettings.GenerateDebugImages)
							{
								// Debug output saves the reference image and its partial line
								// averages from the start index the computation returned.
								string filename = Files.TraverseCameraReferenceImageFileName;
								nqUtilities.SaveBufferCR(theBuffer, Directories.PathDebug, filename, theBuffer.Width, theBuffer.Height);
								filename = Files.TraverseCameraReferenceComputationFileName;
								nqUtilities.SaveInt32Array(tsTCProductionData.Instance.ReferenceImagePartialLineAverage, Directories.PathDebug, filename, parStartIndex, m_EagleViewSettings.Stabilization.ReferencePatternHeight);
							}

							//
							// Copy the reference image to the main memory. Use the mutex only for block copy,
							// since the lock is also used in the GUI thread.
							//
							lock (tsMemory.Instance.TraversingCameraReferenceImageLock)
							{
								tsMemory.Instance.TraversingCameraReferenceImage.CopyContent(theBuffer);
							}
							// A new reference restarts the image statistics and the fail count and
							// consumes the TakeReferenceImage request.
							tsTCProductionData.Instance.ResetImageStatistic();
							numberOfRegistrationQualityFails = 0;
							tsTCProductionData.Instance.TakeReferenceImage = false;
							tsTCProductionData.Instance.NumberOfReferenceImagesTakenSinceLastProgramReset++;
						}

						//
						// Perform the registration
						//
						if (tsTCProductionData.Instance.ImageStabilizationEnabled && !restarting)
						{
							bool registrationQualityOkay = false;
							bool averagingCheckFailed = false;
							// The similarity check replaces the quality threshold only in dynamic
							// averaging mode and only for frames that are not new references.
							if (!takeReferenceImage && allowDynamic && usingAveraging)
							{
								try
								{
									if (theReaderWriterLockSlim.TryEnterReadLock(0))
									{
										var inspImg = theBuffer;
										var similarity = averagingTask.CheckSimilarity(inspImg.MemoryPtr, inspImg.Stride, inspImg.Width, m_EagleViewSettings.Stabilization.ReferencePatternHeight);
										// A NaN similarity is treated as a failed check, which
										// later stops this frame from counting toward a new
										// reference.
										if (Double.IsNaN(similarity))
										{
											registrationQualityOkay = false;
											averagingCheckFailed = true;
										}
										else
											registrationQualityOkay = similarity >= m_EagleViewSettings.Stabilization.AveragingSimilarityThreshold;
									}
								}
								finally
								{
									if (theReaderWriterLockSlim.IsReadLockHeld)
										theReaderWriterLockSlim.ExitReadLock();
								}
							}
							//
							// Compute the vertical registration
							//
							double regQual = TubeTraverse.nqTraversingCameraCode.Instance.ComputeTraversingCameraRegistration(
								tsTCProductionData.Instance.ReferenceImagePartialLineAverage,
								tsTCProductionData.Instance.LiveImagePartialLineAverage,
								m_EagleViewSettings.Stabilization.ReferencePatternHeight,
								m_EagleViewSettings.Stabilization.SearchWindowHeight,
								out registrationYCorrectionPx);
							// Outside dynamic averaging, the registration quality returned by the
							// computation decides.
							if (!(allowDynamic && usingAveraging))
								registrationQualityOkay = (regQual >= minRegistrationQuality);

							var useSensorRegistration = m_EagleViewSettings.Stabilization.UseSensor &&
														m_EagleViewSettings.Stabilization.UseHardwareSignal;
							// With sensor registration the image correction is forced to 0 and
							// accepted, so no offset change or reference shift follows, though the
							// computed quality is still stored.
							if (useSensorRegistration)
							{
								registrationYCorrectionPx = 0;
								registrationQualityOkay = true;
							}

							tsTCProductionData.Instance.ImageStabilizationRegistrationY = registrationYCorrectionPx;
							tsTCProductionData.Instance.ImageStabilizationRegistrationQuality = regQual;
							log.Trace("TraversingCamera: registration Y = {0}", registrationYCorrectionPx);
							log.Trace("TraversingCamera: registration quality = {0}", regQual);
							if (registrationQualityOkay)
							{
								if (!useSensorRegistration)
								{
									// The sign flips when exactly one of the two orientation
									// settings is set (JALTELIO), because the image Y axis then runs
									// against the web direction.
									int invert = (m_TraversingCameraOppositeYOrientations ^ m_TraversingCameraMirrorUpDown)? 1 : -1;
									// Offset in mm = sign × correction px × resolution ×
									// proportional part; for example sign −1, 4 px, 0.1 mm/px and
									// 0.5 give −0.2 mm.
									base.ChangeTriggerOffset_mm(invert *
																 registrationYCorrectionPx * m_EagleViewSettings.Resolution_mm *
																 m_EagleViewSettings.Stabilization.VerticalRegistrationOffsetProportionalPart,
																 m_ImageAcquisitionSettings.TraversingCamera_DistanceBetweenImages_mm,
																 m_HardwareSettings.TraversingCamera_EncoderResolution_mm);
									// The reference averages are replaced by the live averages at
									// the matched position, 4 bytes per element; for example start
									// index 10 and correction −3 give a byte offset of 28.
									ImagingCore.Memory.memcpy(tsTCProductionData.Instance.ReferenceImagePartialLineAverage,
													tsTCProductionData.Instance.LiveImagePartialLineAverage + (parStartIndex + registrationYCorrectionPx) * 4,
													(ulong)m_EagleViewSettings.Stabilization.ReferencePatternHeight * 4ul);
								}

								numberOfRegistrationQualityFails = 0;
							}
							else
							{
								// Failures from the averaging check are not counted, so only real
								// quality misses can trigger a new reference.
								if (!averagingCheckFailed)
								{
									numberOfRegistrationQualityFails++;
									//
									// Check whether we need to take a new reference image.
									//
									if (numberOfRegistrationQualityFails >=
										m_EagleViewSettings.Stabilization.NumberOfRegistrationQualityFailsBeforeTakingANewReferenceImage)
									{
										tsTCProductionData.Instance.TakeReferenceImage = true;
									}
								}
							}
						}
					}
					else
					{
						log.Warn("Traversing camera image with index {0} can't belocked and processed inside TraversingCameraWindowWPF.RegisterTraversingCameraImage", newIndex);
					}

					// The index advances even when the computation failed, so the next frame
					// starts after this slot.
					this.lastTraversingCameraImageIndex = newIndex;
					if (tsProductionData.Instance.RaiseNewTraversingCameraImageEvent)
					{
						// Listeners receive the buffer index and the Y correction, which is
						// int.MinValue when none was computed.
						if (_TraversingCameraNewImageEvent != null)
							_TraversingCameraNewImageEvent(newIndex, registrationYCorrectionPx);
					}
				}
				else
				{
					// This slot is busy, so the next one in the ring is tried.
					++numLoops;
					newIndex = (newIndex + 1) % m_EagleViewSettings.NumberOfTubeScanImageBuffers;
				}
			}

			// The count only reaches the buffer count when every slot was busy; a successful frame
			// leaves the loop earlier.
			if (numLoops == m_EagleViewSettings.NumberOfTubeScanImageBuffers)
			{
				log.Warn("uEyeThread.TraversingCameraThreadMain: Could not find a free buffer in tsMemory.Instance.TraversingCameraImages.");
			}
		}

		/// <summary>
		/// Forwards stripe infos, reads the sync LEDs from the current stripes before they are
		/// queued, then hands the frame to the line counter queue.
		/// </summary>
		private void ProcessCameraStripes(CamLineCounters lineInfo)
		{
			if (lineInfo.StripeInfos != null)
				m_cameraEventService.AddStripeInfos(lineInfo.Start, lineInfo.Length, lineInfo.StripeInfos);
			if (TraversingCameraExpected || m_IsTCGuiSimulation)
				ProcessSingleStripeOnEagleView(lineInfo.Counters.Select(c => c.Stripe.Data).ToArray(),
											   lineInfo.Counters.Select(c => c.CopyStart & stripedBitmapRingBufferSnapshot.CircularRowsMask).ToArray()
					);
			m_LineCounterQueue.Add(lineInfo);
		}

		/// <summary>
		/// Runs after a frame's stripes are stored; in online recording-with-inspection mode only
		/// timestamps are kept, otherwise statistics and the acquired-line event are updated.
		/// </summary>
		private void PostProcessStripes(CamLineCounters lineInfo)
		{
			m_PostProcessStripeTimeMeasure.StartMeasure();
			if (tsProductionData.Instance.CaptureOnly != (int)CaptureState.MachineRecordingInspectionOnline)
			{
				m_StatisticsService.NewStripeArrived(lineInfo);
				m_cameraEventService.FireAcquiredLine(lineInfo.MissedTriggers, lineInfo.TimeStamp);
			}
			else
				m_StatisticsService.FillTimeStamps((ulong)lineInfo.TimeStamp);
			m_PostProcessStripeTimeMeasure.StopMeasure();
		}

		/// <summary>
		/// An empty task is not submitted; a submitted task is replaced at once by a fresh one
		/// sized for the expected cameras.
		/// </summary>
		private void SendInspectionTask()
		{
			if (nextInspectionTask.StripeInfo.Length != 0)
			{
				SequentialTasks.ConcurrentTasks.Add(nextInspectionTask);
				nextInspectionTask = CreateInspectionTask();
			}
		}

		private NormalInspectionTask nextInspectionTask;
		private LineCounterQueue m_LineCounterQueue;

		private PerformanceMonitoring.IMeasure m_StoreStripeTimeMeasure;
		private PerformanceMonitoring.IMeasure m_StoreEVStripeTimeMeasure;
		private PerformanceMonitoring.IMeasure m_PostProcessStripeTimeMeasure;
		private PerformanceMonitoring.IMeasure m_ProcessCameraFrameTimeMeasure;
		private PerformanceMonitoring.IMeasure m_CameraStripeCount;

		/// <summary>
		/// State read for the current frame; it falls back to m_LastValidSyncLedsState when out of
		/// range and is recorded with the next frame.
		/// </summary>
		private int syncLedsState;
		private int m_LastValidSyncLedsState;
		private bool syncLedsStateError;
		private AverageBuilder m_syncLedOffset;
		/// <summary>
		/// Counts out-of-range LED codes between two logged warnings; the popup is shown at most
		/// once per instance.
		/// </summary>
		private int m_WrongLEDCodeCounter=0;
		bool m_WarningLEDCalibShown=false;
		private DateTime lastLog=DateTime.MinValue;

		/// <summary>
		/// Uses only the first camera's stripe to read the sync LEDs and turn them into a queued
		/// absolute trigger position.
		/// </summary>
		private void ProcessSingleStripeOnEagleView(IntPtr[] lastStripes, long[] topLines)
		{
			//
			// Acquire a new eagle view source image.
			//
			m_StoreEVStripeTimeMeasure.StartMeasure();
			// Four bytes per pixel; for example 4096 pixels give 16384 bytes per line, and 2
			// skipped lines move the pointer 32768 bytes.
			int stripeWidthInBytes = m_StripeCameraSettings.StripeCameraSensorWidthPX * 4;
			int offsetInBytes = tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe[0] * stripeWidthInBytes;
			IntPtr imageData = lastStripes[0] + offsetInBytes;

			//
			// Update trigger position regsitration ouput sync LEDs
			//
			tsProductionData.Instance.RaiseNewMasterCameraStripeOnEagleViewEvent(imageData);
			// Reset every frame, so the state stays 0 and no correction is queued when LED
			// location is off.
			syncLedsState = 0;
			syncLedsStateError = false;
			if (Controller.LocateLedsLive)
			{
				syncLedsState = nqTraversingCameraCode.Instance.ReadTraversingCameraSyncLedsState(
				   m_StripeCameraSettings.StripeCameraSensorWidthPX,
				   m_MirrorLeftRight, m_MirrorUpDown,
				   imageData,
				   m_ScanModeInspectionSettings.TraversingCameraSyncLedOffsetX, m_ScanModeInspectionSettings.TraversingCameraSyncLedOffsetY,
				   m_EagleViewSyncLedsSettings.BrightnessThreshold,
				   m_ScanModeInspectionSettings.CameraStripeHeight_lines);
				tsTCProductionData.Instance.CameraSyncLedsState = syncLedsState;
				int CameraStripeHeight_EncoderPulses = m_ScanModeInspectionSettings.StripeCamera_EncoderStripeHeightWithOffset_pulses;
				// The upper limit is the pulse count divided by 8 plus 1; for example 800 pulses
				// give 101.
				CameraStripeHeight_EncoderPulses = (CameraStripeHeight_EncoderPulses >> 3) + 1;

				if (!UseSimulation)
				{
					//
					// Check sync LED state. If the value is wrong, use the last valid value.
					//
					if (syncLedsState > CameraStripeHeight_EncoderPulses || syncLedsState < 0)
					{
						string warningMessage = null;
						syncLedsStateError = true;
						//
						// Check whether the error is due to:
						//
						if (syncLedsState < 0) // ... a wrongly orientated ROI, i.e. left-right-up-down setting
						{
							warningMessage = string.Format("LED code = {0}. Something is wrong", syncLedsState);
						}
						else if (syncLedsState > CameraStripeHeight_EncoderPulses + 1) // ... a badly calibrated LED setting
						{
							double topValue = (syncLedsState - 1) * m_HardwareSettings.TraversingCameraSyncLedsResolution_mm;
							double topLimit = m_ScanModeInspectionSettings.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe;
							m_WrongLEDCodeCounter++;
							warningMessage = string.Format("LED code is wrong! Detected value is {0} [{1} mm], max possible value is {2} [{3} mm]! " +
								"(occurred {4} times within last 20 seconds)",
								syncLedsState, topValue, CameraStripeHeight_EncoderPulses, topLimit, m_WrongLEDCodeCounter);
							DateTime now = DateTime.Now;
							// The warning is logged at most once every 60 seconds, and the counter
							// holds the number of bad codes since the last log.
							if (now.Subtract(lastLog).TotalSeconds >= 60)
							{
								lastLog = now;
								if (!m_WarningLEDCalibShown)
								{
									// The popup appears only when more than 10 bad codes
									// accumulated between logs and the status service exists.
									if (m_WrongLEDCodeCounter > 10)
									{
										var service = ServiceRegistry.ServiceExtensions.Services[ServiceType.StatusMessageService] as IStatusMessageService;
										if (service != null)
										{
											m_WarningLEDCalibShown = true;
											service.PopupMessage("Please check Eagle View Sync LED calibration. There seems something to be wrong with the calibration.");
										}
									}
								}

								m_WrongLEDCodeCounter = 0;
							}
							else
								warningMessage = null;
						}
						if (warningMessage != null)
							log.Error(warningMessage);
						// An invalid code is replaced by the last valid one, which is 0 before any
						// valid code arrives.
						syncLedsState = m_LastValidSyncLedsState;
					}
					else
					{
						m_LastValidSyncLedsState = syncLedsState;
						log.Trace("uEyeThread.ReadTraversingCameraSyncLedsState: syncLedsState = {0}.", syncLedsState);
					}
				}
				//
				// Update trigger position with the correction in mm.
				//
				if (syncLedsState != 0)
				{
					long currentGlobalLine = m_StatisticsService.AccumulatedMasterLines;
					// The LED steps are converted to stripe lines despite the name; for example
					// state 11, 0.5 mm per LED step and 0.25 mm per line give 20 lines.
					double syncLedsState_mm = (syncLedsState - 1) * m_HardwareSettings.TraversingCameraSyncLedsResolution_mm / m_HardwareSettings.StripeCameraResolutionMM;

					//
					// Compensate for the static stripe height correction factor.
					//
					syncLedsState_mm *= m_ScanModeInspectionSettings.StripeCamera_StaticStripeCorrectionFactor;

					// Example: 20 lines × factor 1.02 = 20.4, rounded to 20; with inversion and a
					// stripe height of 1000 this becomes 980.
					int syncOffsetStripeLines = (int)Math.Round(syncLedsState_mm);
					syncOffsetStripeLines *= m_EagleViewSyncLedsSettings.SyncLedOrientation;
					if (m_EagleViewSyncLedsSettings.SyncLedStripeInvert)
						syncOffsetStripeLines = m_ScanModeInspectionSettings.CameraStripeHeight_lines - syncOffsetStripeLines;
					// The averager smooths jitter over the configured window before the offset is
					// applied.
					m_syncLedOffset.Add((double)syncOffsetStripeLines);

					// And convert the average value (the current average number of lines) to mm again.
					syncLedsState_mm = m_syncLedOffset.Current * m_HardwareSettings.StripeCameraResolutionMM / m_ScanModeInspectionSettings.StripeCamera_StaticStripeCorrectionFactor;

					// The converted average is added to the accumulated master line count and
					// rounded to give the absolute line.
					long limeOffset = (long)Math.Round(currentGlobalLine + syncLedsState_mm);
					// The top line of camera 0 is shifted by the rounded average within the ring
					// buffer, pairing the absolute line with the shifted row.
					var topLineOffsetted = (int)stripedBitmapRingBufferSnapshot.ApplyOffset(topLines[0], (int)Math.Round(m_syncLedOffset.Current));
					tsTCProductionData.Instance.TriggerAbsolutePositions_lines.Enqueue(new AbsLine_TopLine { AbsLine = limeOffset, TopLine = topLineOffsetted});
				}
			}
			m_StoreEVStripeTimeMeasure.StopMeasure();
		}

		/// <summary>
		/// Called by the line counter queue; copies the used pixel width of every camera stripe
		/// into the snapshot ring buffer and counts one stripe per call.
		/// </summary>
		private void StoreStripes(ExclusiveNativeSnapshotBuffer aBuffer, long[] aTopLines, IntPtr[] aInputDatas)
		{
			m_StoreStripeTimeMeasure.StartMeasure();
			m_copyStripeContext.CopyStripe(aBuffer, aTopLines, aInputDatas, m_ScanModeInspectionSettings.StripeWidthNumberOfUsedPixels);

			m_StoreStripeTimeMeasure.StopMeasure();
			m_CameraStripeCount.AddMeasure();
		}

		/// <summary>
		/// Written by OnWebViewChanged and read when the sync LEDs are located and when the
		/// registration sign is chosen.
		/// </summary>
		private bool m_MirrorUpDown;
		private bool m_MirrorLeftRight;
		private bool m_TraversingCameraOppositeYOrientations;
		private bool m_TraversingCameraMirrorUpDown;
		private readonly bool m_IsTCGuiSimulation;

		/// <summary>
		/// Each task holds one line counter slot per expected stripe camera.
		/// </summary>
		private NormalInspectionTask CreateInspectionTask()
		{
			return new NormalInspectionTask { StripeInfo = new CamLineCounters(NumberOfStripeCamerasExpected) };
		}

		#endregion
	}
}

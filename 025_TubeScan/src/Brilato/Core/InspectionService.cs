/*
 * Tracks registered and inspected repeats for the tube scanner, keeps a running average of the
 * measured repeat length and owns the native result-mask buffers and blob ring buffer that
 * inspection writes into. Initialize pulls its settings from the service registry, succeeds only
 * when every one is present, then sizes the buffers from stripe width, maximum repeat height,
 * ring-buffer length and subsampling, and subscribes so later setting changes rebuild the affected
 * buffers. Activation requests are forwarded to TubeScanMain, and the actual enabled state comes
 * back through InspectionEnabledState, which raises InspectionChanged. A nested helper watches
 * further settings and raises a flag that HaveMinMaxImagesBeenInvalidated reads and clears.
 */
using System;
using System.ComponentModel;
using AuxiliaryFunctions;
using Native;
using Brilato.Core.InspectionConfig;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeRecorder;

namespace Brilato.Core
{
	/// <summary>
	/// Buffers and settings fields stay null until Initialize succeeds, so callers must not touch
	/// the buffer properties before Initialized is true.
	/// </summary>
	public class InspectionService : IInspectionServiceExclNB
	{
		/// <summary>
		/// The invalidater only stores its owner here; it subscribes to settings later, when
		/// Initialize calls its Initialize.
		/// </summary>
		public InspectionService()
		{
			ServiceExtensions.Register((IService) this);
			m_MinMaxInvalidater = new MinMaxInvalidater(this);
		}

		#region Implementation of IService

		public ServiceType ServiceType => ServiceType.InspectionService;

		#endregion

		#region Repeat Registration

		/// <summary>
		/// Running average of measured repeat distances in camera lines, exposed as RepeatLines;
		/// FireRepeatRegistered overwrites Current whenever the repeat length changes, so the
		/// average restarts from the new length.
		/// </summary>
		private readonly AverageBuilder m_RepeatLengthAverager = new AverageBuilder(5);

		/// <summary>
		/// Read and written only under m_lock, through LastInspectedRepeat and
		/// SetProcessedRepeatCounters.
		/// </summary>
		private InspectedRepeatInfo
			m_counters;

		private readonly object m_lock = new object();

		/// <summary>
		/// Raised each time a repeat has been registered.
		/// </summary>
		public event Action<RegisteredRepeat>
			RepeatRegistered = a => { };

		/// <summary>
		/// FireRepeatInspected raises this before it updates PreviouslyRegisteredRepeat and
		/// PreviouslyInspectionResult, so handlers still see the prior repeat in those properties.
		/// </summary>
		public event Action<RegisteredRepeat, InspectionResult>
			RepeatInspected = (a, b) => { };

		/// <summary>
		/// Set only by FireRepeatInspected and cleared by Clear; FireRepeatRegistered compares each
		/// new repeat against it.
		/// </summary>
		public RegisteredRepeat PreviouslyRegisteredRepeat { get; private set; }
		public InspectionResult PreviouslyInspectionResult { get; private set; }

		public double RepeatLines => m_RepeatLengthAverager.Current;

		public InspectedRepeatInfo LastInspectedRepeat
		{
			get
			{
				lock (m_lock)
				{
					return m_counters;
				}
			}
		}

		#endregion

		#region Activation/Deactivation

		private bool m_inspectionEnabled;

		/// <summary>
		/// The setter never stores the value; it asks TubeScanMain to switch, and the field changes
		/// only when InspectionEnabledState is written, so reading right after a write may still
		/// return the old value.
		/// </summary>
		public bool InspectionEnabled
		{
			get => m_inspectionEnabled;
			set
			{
				if (value != m_inspectionEnabled)
				{
					if (value)
					{
						TubeScan.TubeScanMain.Instance.ActivateInspection(false);
					}
					else
					{
						TubeScan.TubeScanMain.Instance.DeactivateInspection(false);
					}
				}
			}
		}

		/// <summary>
		/// Write-only; InspectionChanged fires only on a real change, so writing the current value
		/// again raises nothing.
		/// </summary>
		public bool InspectionEnabledState
		{
			set
			{
				if (value != m_inspectionEnabled)
				{
					m_inspectionEnabled = value;
					InspectionChanged(this, new InspectionChangedEventArgs(value));
				}
			}
		}

		/// <summary>
		/// Does nothing when inspection is already enabled; keepWindowState is passed through
		/// unchanged.
		/// </summary>
		public void ActivateInspection(bool keepWindowState = false)
		{
			if (!m_inspectionEnabled)
			{
				TubeScan.TubeScanMain.Instance.ActivateInspection(keepWindowState);
			}
		}

		public void DeactivateInspection()
		{
			if (m_inspectionEnabled)
			{
				TubeScan.TubeScanMain.Instance.DeactivateInspection(false);
			}
		}

		// Taken over from the older copy of this service (JalbeNix/TubeScan/InspectionService.cs),
		// which the contract still names (the hot-folder plug-in subscribes to it).
		public event Action ReferenceImageRequested = () => { };

		/// <summary>
		/// The event starts with an empty handler, so it can be raised with no subscribers.
		/// </summary>
		public void FireReferenceImageRequested()
		{
			this.ReferenceImageRequested();
		}

		#endregion

		#region Buffers

		/// <summary>
		/// Cached copies of the sizing settings; the change handlers compare against them to skip
		/// rebuilds when a value did not actually change.
		/// </summary>
		private int m_Width;
		private int m_Height;
		private long m_BufferLines;


		#region Settings Config

		private IInspectionSettings m_InspectionSettings;
		private IScanModeInspectionSetting m_StripeCameraSettings; // the stripe width moved from the stripe-camera to the scan-mode settings
		private IRollSettings m_RollSettings;

		#endregion

		#region Buffers

		/// <summary>
		/// Result mask for one repeat, sized width/SubsamplingHorizontal by
		/// height/SubsamplingVertical, and created with false as the last argument, unlike the ring
		/// buffers.
		/// </summary>
		private ExclusiveNativeBuffer m_ResultMask;
		public ExclusiveNativeBuffer ResultMask => m_ResultMask;

		private ExclusiveNativeBuffer m_ResultMaskRingBuffer;
		public ExclusiveNativeBuffer ResultMaskRingBuffer => m_ResultMaskRingBuffer;

		/// <summary>
		/// When subsampling is disabled this is the same object as ResultMaskRingBuffer, not a
		/// separate buffer.
		/// </summary>
		private ExclusiveNativeBuffer m_UpsampledResultMaskRingBuffer;
		public ExclusiveNativeBuffer UpsampledResultMaskRingBuffer => m_UpsampledResultMaskRingBuffer;

		/// <summary>
		/// Holds 3 bytes per pixel per ring-buffer line; with width 4096 and 20000 lines that is 3
		/// * 4096 * 20000 = 245,760,000 bytes.
		/// </summary>
		private ByteRingBuffer m_BlobResultsRingBuffer;
		public ByteRingBuffer BlobResultsBuffer => m_BlobResultsRingBuffer;



		#endregion

		#endregion

		/// <summary>
		/// After this the next FireRepeatRegistered finds no previous repeat and restarts the
		/// length average.
		/// </summary>
		public void Clear()
		{
			PreviouslyInspectionResult = null;
			PreviouslyRegisteredRepeat = null;
		}

		public void FireRepeatRegistered(IRegisteredRepeat repeat)
		{
			// With no previous repeat the left side is null, which never equals Length, so Current
			// is reset to the new length.
			if (PreviouslyRegisteredRepeat?.Length != repeat.Length)
			{
				m_RepeatLengthAverager.Current = repeat.Length;
			}
			else if (repeat.IsProcessible &&
						PreviouslyRegisteredRepeat.IsProcessible &&
						repeat.GoodRegistration &&
						PreviouslyRegisteredRepeat.GoodRegistration &&
						repeat.RepeatIndex == (PreviouslyRegisteredRepeat.RepeatIndex + 1))
			{
				var theDistance =
					repeat.Line - PreviouslyRegisteredRepeat.Line;

				// This could be a too close call, if repeat length has declined in the meantime. Alas, we don't care, since
				// the average will adapt to the new repeat length.
				if (theDistance < (2 * repeat.Length))
				{
					m_RepeatLengthAverager.Add(theDistance);
				}
			}

			// The cast throws if the caller passes an IRegisteredRepeat that is not a
			// RegisteredRepeat.
			RepeatRegistered((RegisteredRepeat)repeat);

			// Counters are updated after the handlers have run.
			SetProcessedRepeatCounters(repeat.RepeatIndex, repeat.Line);
		}

		public void FireRepeatInspected(IRegisteredRepeat repeat, InspectionResult result)
		{
			RepeatInspected((RegisteredRepeat)repeat, result);

			// Stored after the handlers so the next FireRepeatRegistered measures its distance
			// from this repeat.
			PreviouslyRegisteredRepeat = (RegisteredRepeat)repeat;
			PreviouslyInspectionResult = result;
		}

		internal void FireInspectionReady(bool ready)
		{
			ReadyForInspection(this, new ReadyForInspectionEventArgs(ready));
		}

		/// <summary>
		/// The lock keeps LastInspectedRepeat from returning an index from one repeat with the
		/// camera line of another.
		/// </summary>
		public void SetProcessedRepeatCounters(int repeat, long cameraLine)
		{
			lock (m_lock)
			{
				m_counters.RepeatIndex = repeat;
				m_counters.CameraLine = cameraLine;
			}
		}

		public event Action<object, InspectionChangedEventArgs>
			InspectionChanged = (a, b) => { };

		public event Action<object, ReadyForInspectionEventArgs>
			ReadyForInspection = (a, b) => { };

		#region Erosion Dilation
		private HRDefectInspectionSettings m_HRDefectSettings;
		#endregion

		#region Init
		private bool m_Initialized;
		private readonly MinMaxInvalidater m_MinMaxInvalidater;
		public bool Initialized => m_Initialized;

		private IImageAcquisitionSettings m_ImageAcquisitionSettings;
		private IClearLabelInspectionSettings m_ClearLabelInspectionSettings;
		public IErosionDilationSettings CurrentErosionDilationSettings { get; private set; }

		/// <summary>
		/// Returns at once after a success; if any setting is missing it leaves m_Initialized
		/// false, subscribes nothing, leaves the buffers null and can be called again later.
		/// </summary>
		public void Initialize()
		{
			if (Initialized)
			{
				return;
			}

			m_InspectionSettings = ServiceExtensions.Settings[SettingsType.InspectionSettings] as IInspectionSettings;
			m_StripeCameraSettings = ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;
			m_RollSettings = ServiceExtensions.Settings[SettingsType.Roll] as IRollSettings;
			m_ImageAcquisitionSettings = ServiceExtensions.Settings[SettingsType.ImageSettings] as IImageAcquisitionSettings;
			m_ClearLabelInspectionSettings = ServiceExtensions.Settings[SettingsType.ClearLabelInspection] as IClearLabelInspectionSettings;
			m_HRDefectSettings =
				ServiceExtensions.Settings[SettingsType.HrDefectInspection] as
					HRDefectInspectionSettings;
			// Also requires the invalidater's own settings, which cover a wider set than this
			// class reads.
			m_Initialized = (m_InspectionSettings != null) && (m_StripeCameraSettings != null) &&
							(m_RollSettings != null) && m_MinMaxInvalidater.Initializable &&
							(m_ImageAcquisitionSettings != null) && (m_ClearLabelInspectionSettings != null) &&
							(m_HRDefectSettings != null);

			if (Initialized)
			{
				m_InspectionSettings.PropertyChanged += OnInspectionSettingsChanged;
				m_StripeCameraSettings.PropertyChanged += OnStripeCameraSettingsChanged;
				m_RollSettings.PropertyChanged += OnRollSettingsChanged;
				m_ClearLabelInspectionSettings.PropertyChanged += OnClearLabelInspectionSettingsPropertyChanged;
				// Seeds the repeat-length average from the corrected camera repeat height before
				// any repeat is measured.
				m_RepeatLengthAverager.Current = m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines;
				m_Width = m_StripeCameraSettings.AlignedStripeWidthTotalNumberOfUsedPixels;
				m_Height = m_RollSettings.MaxCameraRepeatHeight_lines;
				m_BufferLines = m_InspectionSettings.StripedBitmapRingBufferLines;

				// Integer division truncates: width 4095 with SubsamplingHorizontal 2 gives 2047
				// columns, height 3000 with SubsamplingVertical 2 gives 1500 rows.
				m_ResultMask = new ExclusiveNativeBuffer(
					"m_ResultMask",
					m_Width / m_InspectionSettings.SubsamplingHorizontal,
					m_Height / m_InspectionSettings.SubsamplingVertical,
					false);

				// The long line count is divided first and then cast to int, so the row count must
				// fit in an int after subsampling.
				m_ResultMaskRingBuffer = new ExclusiveNativeBuffer(
					"m_ResultMaskRingBuffer",
					m_Width / m_InspectionSettings.SubsamplingHorizontal,
					(int)(m_BufferLines / m_InspectionSettings.SubsamplingVertical),
					true);

				// With subsampling on, a full-resolution ring buffer is made; with it off, the
				// subsampled ring buffer already has full resolution and is reused.
				m_UpsampledResultMaskRingBuffer = m_InspectionSettings.SubsamplingIsEnabled ?
					new ExclusiveNativeBuffer("m_UpsampledResultMaskRingBuffer", m_Width, (int) m_BufferLines, true) : m_ResultMaskRingBuffer;
				
				m_BlobResultsRingBuffer = new ByteRingBuffer(3 * m_Width * m_BufferLines);
				
				// Runs after the buffers exist, so invalidation handlers only start once
				// initialization has fully succeeded.
				m_MinMaxInvalidater.Initialize();
				SetCurrentErosionDilationSettings();
			}
		}

		/// <summary>
		/// Only IsEnabled decides which settings object supplies erosion and dilation radii; other
		/// clear-label changes are ignored here.
		/// </summary>
		private void OnClearLabelInspectionSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IClearLabelInspectionSettings.IsEnabled))
			{
				SetCurrentErosionDilationSettings();
			}
		}

		/// <summary>
		/// Clear-label settings win when enabled, otherwise the HR defect settings are used; the
		/// cast gives both branches a common type.
		/// </summary>
		private void SetCurrentErosionDilationSettings()
		{
			CurrentErosionDilationSettings = m_ClearLabelInspectionSettings.IsEnabled ? (IErosionDilationSettings) m_ClearLabelInspectionSettings : m_HRDefectSettings;
		}

		/// <summary>
		/// Only the single-repeat mask depends on height, so the ring buffers are left as they are.
		/// </summary>
		private void OnRollSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IRollSettings.MaxCameraRepeatHeight_lines))
			{
				var newHeight = m_RollSettings.MaxCameraRepeatHeight_lines;

				if (newHeight != m_Height)
				{
					m_Height = newHeight;

					// The old mask is disposed before it is replaced, so any holder of the
					// previous reference must not keep using it.
					m_ResultMask?.Dispose();

					m_ResultMask = new ExclusiveNativeBuffer(
						"m_ResultMask.height_changed",
						m_Width / m_InspectionSettings.SubsamplingHorizontal,
						m_Height / m_InspectionSettings.SubsamplingVertical,
						false);
				}
			}
		}

		private void OnStripeCameraSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			// Reacts only to the aligned stripe width, and only when it differs from the cached
			// m_Width.
			if (e.PropertyName == nameof(IScanModeInspectionSetting.AlignedStripeWidthTotalNumberOfUsedPixels))
			{
				var newWidth = m_StripeCameraSettings.AlignedStripeWidthTotalNumberOfUsedPixels;

				if (newWidth != m_Width)
				{
					m_Width = newWidth;

					// A width change rebuilds the result mask, the mask ring buffers and the blob
					// ring buffer, since all of them are sized from m_Width.
					m_ResultMask = new ExclusiveNativeBuffer(
						"m_ResultMask.width_changed",
						m_Width / m_InspectionSettings.SubsamplingHorizontal,
						m_Height / m_InspectionSettings.SubsamplingVertical,
						false);

					m_ResultMaskRingBuffer = new ExclusiveNativeBuffer(
						"m_ResultMaskRingBuffer.width_changed",
						m_Width / m_InspectionSettings.SubsamplingHorizontal,
						(int)(m_BufferLines / m_InspectionSettings.SubsamplingVertical),
						true);

					m_UpsampledResultMaskRingBuffer = m_InspectionSettings.SubsamplingIsEnabled ?
						new ExclusiveNativeBuffer("m_UpsampledResultMaskRingBuffer.width_changed", m_Width, (int) m_BufferLines, true) : m_ResultMaskRingBuffer;
					
					m_BlobResultsRingBuffer = new ByteRingBuffer(3 * m_Width * m_BufferLines);
				}
			}
		}

		/// <summary>
		/// Ring-buffer length and all three subsampling settings affect the ring buffers; anything
		/// else is ignored here.
		/// </summary>
		private void OnInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IInspectionSettings.StripedBitmapRingBufferLines)
				|| e.PropertyName == nameof(IInspectionSettings.SubsamplingHorizontal)
				|| e.PropertyName == nameof(IInspectionSettings.SubsamplingVertical)
				|| e.PropertyName == nameof(IInspectionSettings.SubsamplingIsEnabled))
			{
				var newLines = m_InspectionSettings.StripedBitmapRingBufferLines;
				var linesChanged = e.PropertyName == nameof(IInspectionSettings.StripedBitmapRingBufferLines);

				// A subsampling change always rebuilds even though the line count is unchanged; a
				// ring-buffer length change rebuilds only when the new count differs from
				// m_BufferLines.
				if (newLines != m_BufferLines || !linesChanged)
				{
					m_BufferLines = newLines;

					// A ring-buffer length change leaves the single result mask alone, since that
					// mask is sized from repeat height; a subsampling change rebuilds it.
					if (!linesChanged)
					{
						m_ResultMask?.Dispose();

						m_ResultMask = new ExclusiveNativeBuffer(
							"m_ResultMask.subsampling_changed",
							m_Width / m_InspectionSettings.SubsamplingHorizontal,
							m_Height / m_InspectionSettings.SubsamplingVertical,
							false);
					}

					m_ResultMaskRingBuffer = new ExclusiveNativeBuffer(
						"m_ResultMaskRingBuffer.ringbufferlines_changed",
						m_Width / m_InspectionSettings.SubsamplingHorizontal,
						(int)(m_BufferLines / m_InspectionSettings.SubsamplingVertical),
						true);

					m_UpsampledResultMaskRingBuffer = m_InspectionSettings.SubsamplingIsEnabled ?
						new ExclusiveNativeBuffer("m_UpsampledResultMaskRingBuffer.ringbufferlines_changed", m_Width, (int) m_BufferLines, true) : m_ResultMaskRingBuffer;

					m_BlobResultsRingBuffer = new ByteRingBuffer(3 * m_Width * m_BufferLines);
				}
			}
		}

		#endregion

		#region Invalidation 
		
		/// <summary>
		/// Starts true so the first check after construction reports that images must be generated.
		/// </summary>
		private bool m_GenerateMinMaxImages = true;

		/// <summary>
		/// Called by the nested invalidater and open to other callers that need the images
		/// regenerated.
		/// </summary>
		public void InvalidateMinMaxImages()
		{
			m_GenerateMinMaxImages = true;
		}

		/// <summary>
		/// Determines if a new images has to be generate.
		/// Resets the invalidation
		/// </summary>
		internal bool HaveMinMaxImagesBeenInvalidated()
		{
			// Read-and-reset: each invalidation is reported once, and a second call without a new
			// invalidation returns false.
			var result = m_GenerateMinMaxImages;
			m_GenerateMinMaxImages = false;
			return result;
		}

		#endregion

		#region MinMaxInvalidater

		/// <summary>
		/// Subscribes to every setting that influences the min/max images and turns relevant
		/// changes into InvalidateMinMaxImages calls on its owner.
		/// </summary>
		class MinMaxInvalidater
		{
			readonly InspectionService m_Owner;
			public MinMaxInvalidater(InspectionService owner)
			{
				m_Owner = owner;
			}

			private bool m_Initialized;

			/// <summary>
			/// The m_Initialized guard stops a second call from subscribing the handlers twice.
			/// </summary>
			public void Initialize()
			{
				// Do not need to unregister since 1:1 so will be handled by GC
				if (!m_Initialized && Initializable)
				{
					m_Initialized = true;

					// Register to the settings that can influence the images
					{
						HRDefectSettings.PropertyChanged += OnHRDefectInspectionSettingsChanged;
						RollSettings.PropertyChanged += OnRollSettingsChanged;
						InspectionSettings.PropertyChanged += OnInspectionSettingsChanged;
						// One shared handler serves the four HR and LR light and color settings.
						HRLightInspectionSettings.PropertyChanged += OnColorLightInspectionSettingsChanged;
						HRColorInspectionSettings.PropertyChanged += OnColorLightInspectionSettingsChanged;
						LRLightInspectionSettings.PropertyChanged += OnColorLightInspectionSettingsChanged;
						LRColorInspectionSettings.PropertyChanged += OnColorLightInspectionSettingsChanged;
						LRDefectInspectionSettings.PropertyChanged += OnLRDefectInspectionSettingsChanged;
						WebViewingSettings.PropertyChanged += OnWebViewingSettingsChanged;
						TextInspectionSettings.PropertyChanged += OnTextInspectionSettingsChanged;
					}
				}
			}

			/// <summary>
			/// ShowCorners never invalidates, IsEnabled always does, and any other property does
			/// only while text inspection is enabled.
			/// </summary>
			private void OnTextInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
			{
				switch (e.PropertyName)
				{
					case nameof(ITextInspectionSettings.ShowCorners):
						return;
					case nameof(ITextInspectionSettings.IsEnabled):
						InvalidateMinMax();
						break;
					default:
					{
						if (TextInspectionSettings.IsEnabled)
						{
							InvalidateMinMax();
						}

						break;
					}
				}
			}

			private void OnWebViewingSettingsChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(WebViewingSettings.RotateLiveImage))
				{
					InvalidateMinMax();
				}
			}

			private void OnLRDefectInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
			{
				switch (e.PropertyName)
				{
					case nameof(LRDefectInspectionSettings.GridX):
					case nameof(LRDefectInspectionSettings.GridY):
						{
							InvalidateMinMax();
							break;
						}
				}
			}

			/// <summary>
			/// Every property except SelectedSettingsKey invalidates.
			/// </summary>
			private void OnColorLightInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName != nameof(IBrilatoInspectionSettings.SelectedSettingsKey))
				{
					InvalidateMinMax();
				}
			}

			/// <summary>
			/// Radius changes matter only while clear-label inspection is off, which matches when
			/// SetCurrentErosionDilationSettings picks the HR defect settings.
			/// </summary>
			private void OnHRDefectInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
			{
				switch (e.PropertyName)
				{
					case nameof(HRDefectInspectionSettings.ReferenceImageDilationRadiusX):
					case nameof(HRDefectInspectionSettings.ReferenceImageDilationRadiusY):
					case nameof(HRDefectInspectionSettings.ReferenceImageErosionRadiusX):
					case nameof(HRDefectInspectionSettings.ReferenceImageErosionRadiusY):
					case nameof(HRDefectInspectionSettings.LiveImageDilationRadiusX):
					case nameof(HRDefectInspectionSettings.LiveImageDilationRadiusY):
					case nameof(HRDefectInspectionSettings.LiveImageErosionRadiusX):
					case nameof(HRDefectInspectionSettings.LiveImageErosionRadiusY):
					{
						if(!((ServiceExtensions.Settings[SettingsType.ClearLabelInspection] as IClearLabelInspectionSettings).IsEnabled))
						{
							InvalidateMinMax();
						}
						break;
					}
				}
			}

			private void OnRollSettingsChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(IRollSettings.ImagesPerLane))
				{
					InvalidateMinMax();
				}
			}
			
			private void OnInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
			{
				switch (e.PropertyName)
				{
					case nameof(IInspectionSettings.SubsamplingHorizontal):
					case nameof(IInspectionSettings.SubsamplingVertical):
					case nameof(IInspectionSettings.SubsamplingIsEnabled):
					case nameof(IInspectionSettings.EdgeTolerantMode):
					case nameof(IInspectionSettings.UseCoarseInspection):
					case nameof(IInspectionSettings.UseFineInspection):
						{
							InvalidateMinMax();
							break;
						}
				}
			}

			private void InvalidateMinMax()
			{
				m_Owner.InvalidateMinMaxImages();
			}

			/// <summary>
			/// True only when all eleven settings objects can be found in the registry.
			/// </summary>
			public bool Initializable =>

				HRDefectSettings != null
				&& HRLightInspectionSettings != null
				&& HRColorInspectionSettings != null
				&& LRLightInspectionSettings != null
				&& RollSettings != null
				&& LRColorInspectionSettings != null
				&& LRDefectInspectionSettings != null
				&& WebViewingSettings != null
				&& TextInspectionSettings != null
				&& TextureInspectionSettings != null
				&& InspectionSettings != null;
			
			/// <summary>
			/// Each of these properties looks the settings up in the registry on every access
			/// rather than caching them.
			/// </summary>
			private static HRDefectInspectionSettings HRDefectSettings => ServiceExtensions.Settings[SettingsType.HrDefectInspection] as HRDefectInspectionSettings;

			private static HRLightInspectionSettings HRLightInspectionSettings => ServiceExtensions.Settings[SettingsType.HRLightInspection] as HRLightInspectionSettings;
			private static HRColorInspectionSettings HRColorInspectionSettings =>
				ServiceExtensions.Settings[SettingsType.HRColorInspection] as
					HRColorInspectionSettings;

			private static LRLightInspectionSettings LRLightInspectionSettings => ServiceExtensions.Settings[SettingsType.LrLightInspection] as LRLightInspectionSettings;

			private static LRColorInspectionSettings LRColorInspectionSettings => ServiceExtensions.Settings[SettingsType.LrColorInspection] as LRColorInspectionSettings;

			private static LRDefectInspectionSettings LRDefectInspectionSettings => ServiceExtensions.Settings[SettingsType.LrDefectInspection] as LRDefectInspectionSettings;

			private static WebViewingSettings WebViewingSettings => ServiceExtensions.Settings[SettingsType.WebViewing] as WebViewingSettings;

			private static ITextInspectionSettings TextInspectionSettings => ServiceExtensions.Settings[SettingsType.TextInspection] as ITextInspectionSettings;
			private static ITextureInspectionSettings TextureInspectionSettings => ServiceExtensions.Settings[SettingsType.TextureInspection] as ITextureInspectionSettings;

			private static IInspectionSettings InspectionSettings => ServiceExtensions.Settings[SettingsType.InspectionSettings] as IInspectionSettings;
			private static IRollSettings RollSettings => ServiceExtensions.Settings[SettingsType.Roll] as IRollSettings;
		}

		#endregion
		
		
		/// <summary>
		/// Forwards both flags to TubeScanMain's repeat-count reset handler and returns its result.
		/// </summary>
		public bool ResetCurrentRoll(bool isStateChangeRequested = false, bool askForConfirmation = false)
		{
			return TubeScan.TubeScanMain.Instance.RepeatCountResetEventHandler(isStateChangeRequested, askForConfirmation);
		}
	}
}

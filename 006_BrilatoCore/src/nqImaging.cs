/*
 * Copies per-camera image stripes into a shared output snapshot buffer by handing settings-derived
 * geometry to native copy routines, with variants for Vision, Bayer demosaicing and white balance.
 * The constructor subscribes weakly to four settings objects and caches the MirrorUpDown flag and
 * a per-camera left-padding array. The property handlers refresh those cached values when a
 * property they depend on changes. Each instance copy method first makes sure paddings exist, then
 * forwards the output pointer, circular row mask, top lines, input pointers, stripe height, sensor
 * width, aligned total width, camera order, paddings and stripe widths. White-balance variants
 * first fill two static per-camera arrays that all instances share.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using ImagingCore;
using JalbeNix.ServiceRegistry;
using Brilato.Core.SystemSettings;
using Brilato.Core.ImageProcessing;
using TubeSpeedBaseAlgorithms;
using TubeContracts.Configuration;
using Native;

using IWebViewingUserSettings = TubeContracts.Configuration.IWebViewingUserSettings;

namespace Brilato.Core
{
	public class nqImaging
	{
		/// <summary>
		/// Cached copy of the web-viewing MirrorUpDown flag, refreshed by
		/// WebViewingSettings_PropertyChanged; only the white-balance copy variants pass it on.
		/// </summary>
		private bool m_MirrorUpDown;
		/// <summary>
		/// Per-camera left offsets handed to every native copy call; null until FillLeftPaddings
		/// runs, and replaced as a whole array whenever a setting it depends on changes.
		/// </summary>
		private int[] m_LeftPaddings;

		/// <summary>
		/// Indexed by camera ID taken from CameraIDSequenceForCopyStripe, so every ID in that
		/// sequence must be below 16; entries are rewritten before each white-balance copy and the
		/// array is passed to native code as a pointer table.
		/// </summary>
		static readonly nint[] whiteBalanceBuffers_as_IntPtrs = new nint[16]; //buffers for CopyStripe with Bayer demosaicing and white balance
		/// <summary>
		/// Holds the buffer objects whose MemoryPtr values fill the pointer array above, one slot
		/// per camera ID.
		/// </summary>
		static readonly ExclusiveNativeBuffer[] whiteBalanceBuffers = new ExclusiveNativeBuffer[16]; //buffers for CopyStripe with Bayer demosaicing and white balance

		/// <summary>
		/// Looked up once per instance from the settings registry; the `as` cast yields null if the
		/// registered object has another type.
		/// </summary>
		private readonly HardwareSettings m_HardwareSettings =
			(object)ServiceExtensions.Settings[SettingsType.HardwareSettings] as HardwareSettings;

		private readonly IScanModeInspectionSetting m_ScanModeInspectionSettings =
			(object)ServiceExtensions.Settings[SettingsType.ScanModeInspectionSetting] as IScanModeInspectionSetting;

		/// <summary>
		/// Static, so it is resolved once for the type and shared by every instance, unlike the two
		/// instance-level settings above.
		/// </summary>
		static readonly IWebViewingSettings m_WebViewingSettings =
			(object)ServiceExtensions.Settings[SettingsType.WebViewingSettings] as IWebViewingSettings;

		static readonly StripeCameraSettings m_StripeCameraSettings =
			(object)ServiceExtensions.Settings[SettingsType.StripeCameraSettings] as StripeCameraSettings;

		public nqImaging()
		{
			// Weak subscriptions let the long-lived settings objects raise events without keeping
			// this instance reachable.
			WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler((INotifyPropertyChanged)m_WebViewingSettings, "PropertyChanged", WebViewingSettings_PropertyChanged);
			WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler((INotifyPropertyChanged)m_StripeCameraSettings, "PropertyChanged", StripeCameraSettings_PropertyChanged);
			WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler((INotifyPropertyChanged)m_ScanModeInspectionSettings, "PropertyChanged", ScanModeInspectionSetting_PropertyChanged);
			WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler((INotifyPropertyChanged)m_HardwareSettings, "PropertyChanged", HardwareSettings_PropertyChanged);

			// Initial values are read here because the handlers only react to later changes.
			m_MirrorUpDown = m_WebViewingSettings.MirrorUpDown;
			FillLeftPaddings();
		}

		private void HardwareSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// The mirrored padding array has one entry per expected camera, so a change in the
			// camera count requires a rebuild.
			if (e.PropertyName == "NumberOfStripeCamerasExpected")
				FillLeftPaddings();
		}

		private void StripeCameraSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Sensor width enters the mirrored padding formula, so it triggers a rebuild.
			if (e.PropertyName == "StripeCameraSensorWidthPX")
				FillLeftPaddings();
		}

		private void ScanModeInspectionSetting_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "LeftPaddings":
				case "StripeWidthNumberOfUsedPixels":
					FillLeftPaddings();
					break;
			}
		}

		/// <summary>
		/// MirrorUpDown is only cached for native code; MirrorLeftRight switches the padding
		/// formula and so needs a rebuild. Other property names are ignored.
		/// </summary>
		private void WebViewingSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "MirrorUpDown":
					m_MirrorUpDown = (sender as IWebViewingSettings).MirrorUpDown;
					break;
				case "MirrorLeftRight":
					FillLeftPaddings();
					break;
				default:
					return;
			}
		}

		/// <summary>
		/// Lazily builds paddings if they are still null, so the copy methods never pass a null
		/// array.
		/// </summary>
		private void CheckLeftPaddings()
		{
			if (m_LeftPaddings == null) FillLeftPaddings();
		}

		private void FillLeftPaddings()
		{
			// When mirrored left-right, each padding is measured from the opposite sensor edge:
			// sensor width minus configured left padding minus used width. For example, 2048 − 100
			// − 1800 gives 148.
			if (m_WebViewingSettings.MirrorLeftRight)
			{
				// The result has NumberOfStripeCamerasExpected entries, so LeftPaddings and
				// StripeWidthNumberOfUsedPixels must each hold at least that many values or
				// indexing throws.
				m_LeftPaddings = Enumerable.Range(0, m_HardwareSettings.NumberOfStripeCamerasExpected).Select(
						i =>
								(m_StripeCameraSettings.StripeCameraSensorWidthPX -
								 m_ScanModeInspectionSettings.LeftPaddings[i]) -
								m_ScanModeInspectionSettings.StripeWidthNumberOfUsedPixels[i]).ToArray();
			}
			else
			{
				// ToArray makes a new array, so later in-place edits to the setting's array are
				// not seen until the next rebuild.
				m_LeftPaddings = m_ScanModeInspectionSettings.LeftPaddings.ToArray();
			}
		}

		/// <summary>
		/// Static helper that writes one 32-bit colour to every pixel of rows from stripe_y_start
		/// up to but not including stripe_y_end_plus_1. The buffer's row pitch is assumed to be
		/// exactly aStripeWidth ints. An empty or inverted range writes nothing.
		/// </summary>
		public static unsafe void FillStripe(IntPtr aStripeDataPtr, int aStripeWidth, int stripe_y_start, int stripe_y_end_plus_1)
		{
			const int lMagentaStripeColor = 0x00FF00FF;

			int* full_data = (int *)(void *)aStripeDataPtr;
			// Values are widened to long so the row-times-width index cannot overflow int. For
			// example, a width of 4096 and row 600000 give about 2.46e9, past int.MaxValue.
			long lStripeWidth = aStripeWidth;
			long lStripe_y_start = stripe_y_start;
			long lStripe_y_end_plus_1 = stripe_y_end_plus_1;

			for (long iy = lStripe_y_start; iy < lStripe_y_end_plus_1; iy++)
			{
				for (long ix = 0; ix < lStripeWidth; ix++)
				{
					// Row-major element index, counted in ints rather than bytes because the
					// pointer is int*.
					long lROIColIndex = lStripeWidth * iy + ix;
					*(full_data + lROIColIndex) = lMagentaStripeColor;
				}
			}
		}

		/// <summary>
		/// Overwrites every input stripe buffer in place with the colour, using sensor width and
		/// stripe height for the size. It then runs the normal CopyStripes path, so the output
		/// shows solid colour at each stripe's position.
		/// </summary>
		public void FillWithColor(ExclusiveNativeSnapshotBuffer aOutBuffer, long[] aTopLines, IntPtr[] aInputDatas, int[] stripeWidths, Color color)
		{
			CheckLeftPaddings();
			var l_FilteringSettings = new ColorFill() {FillColor = color};
			for (var i = 0; i < aInputDatas.Length; i++)
			{
				var StripeFixedWidth = m_StripeCameraSettings.StripeCameraSensorWidthPX;
				l_FilteringSettings.Run(aInputDatas[i], IntPtr.Zero, StripeFixedWidth, StripeFixedWidth, m_ScanModeInspectionSettings.CameraStripeHeight_lines);
			}

			CopyStripes(aOutBuffer, aTopLines, aInputDatas, stripeWidths);
		}

		/// <summary>
		/// Plain copy; passes only the first entry of NumberOfLinesToSkipFromTopDuringCopyStripe,
		/// whereas the Vision variants pass the whole array.
		/// </summary>
		public void CopyStripes(ExclusiveNativeSnapshotBuffer aOutBuffer, long[] aTopLines, IntPtr[] aInputDatas, int[] stripeWidths)
		{
			CheckLeftPaddings();

			nqBaseAlgorithms.CopyStripe(aOutBuffer.MemoryPtr,
					aTopLines,
					aOutBuffer.CircularRowsMask,
					aInputDatas,
					m_ScanModeInspectionSettings.CameraStripeHeight_lines,
					m_StripeCameraSettings.StripeCameraSensorWidthPX,
					m_ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels,
					m_StripeCameraSettings.CameraIDSequenceForCopyStripe,
					m_LeftPaddings,
					stripeWidths,
					tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe[0]);
		}
		/// <summary>
		/// Same arguments as CopyStripes, except the full per-camera skip-lines array is passed.
		/// </summary>
		public void CopyStripesVision(ExclusiveNativeSnapshotBuffer aOutBuffer, long[] aTopLines, IntPtr[] aInputDatas, int[] stripeWidths)
		{
			CheckLeftPaddings();

			nqBaseAlgorithms.CopyStripeVision(aOutBuffer.MemoryPtr,
					aTopLines,
					aOutBuffer.CircularRowsMask,
					aInputDatas,
					m_ScanModeInspectionSettings.CameraStripeHeight_lines,
					m_StripeCameraSettings.StripeCameraSensorWidthPX,
					m_ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels,
					m_StripeCameraSettings.CameraIDSequenceForCopyStripe,
					m_LeftPaddings,
					stripeWidths,
					tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe);
		}

		/// <summary>
		/// Demosaicing variant; firstRedX and firstRedY and K are passed through, with K narrowed
		/// to float for the native call.
		/// </summary>
		public void CopyStripesVisionDemosaicing(ExclusiveNativeSnapshotBuffer aOutBuffer, long[] aTopLines, IntPtr[] aInputDatas, int[] stripeWidths, int firstRedX, int firstRedY, double K)
		{
			CheckLeftPaddings();

			CameraStripes.CopyStripeVisionDemosaicing(aOutBuffer.MemoryPtr,
					aTopLines,
					aOutBuffer.CircularRowsMask,
					aInputDatas,
					m_ScanModeInspectionSettings.CameraStripeHeight_lines,
					m_StripeCameraSettings.StripeCameraSensorWidthPX,
					m_ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels,
					m_StripeCameraSettings.CameraIDSequenceForCopyStripe,
					m_LeftPaddings,
					stripeWidths,
					tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe,
					firstRedX, firstRedY, (float)K);
		}

		/// <summary>
		/// Demosaicing plus white balance; the shift divider comes from the caller here, while the
		/// non-demosaicing variants read it from the stripe camera settings.
		/// </summary>
		public void CopyStripesVisionDemosaicingWithWhiteBalance(ExclusiveNativeSnapshotBuffer aOutBuffer, long[] aTopLines, IntPtr[] aInputDatas, int[] stripeWidths, int firstRedX, int firstRedY, double K, int whiteBalanceShiftDivider)
		{
			CheckLeftPaddings();

			// For each camera in copy order, picks the shadow or the main white-balance buffer
			// according to its production-data flag and records its pointer. Slots for cameras
			// outside the sequence keep whatever an earlier call stored.
			foreach (var cameraIndex in m_StripeCameraSettings.CameraIDSequenceForCopyStripe)
			{
				whiteBalanceBuffers[cameraIndex] = tsProductionData.Instance.UseWhiteBalanceShadowBuffer[cameraIndex] ? tsMemory.Instance.WhiteBalanceShadowBuffer[cameraIndex] : tsMemory.Instance.WhiteBalanceBuffer[cameraIndex];
				whiteBalanceBuffers_as_IntPtrs[cameraIndex] = whiteBalanceBuffers[cameraIndex].MemoryPtr;
			}

			CameraStripes.CopyStripeVisionDemosaicingWithWhiteBalance(aOutBuffer.MemoryPtr,
					aTopLines,
					aOutBuffer.CircularRowsMask,
					aInputDatas,
					m_ScanModeInspectionSettings.CameraStripeHeight_lines,
					m_StripeCameraSettings.StripeCameraSensorWidthPX,
					m_ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels,
					m_StripeCameraSettings.CameraIDSequenceForCopyStripe,
					m_LeftPaddings,
					stripeWidths,
					tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe,
					whiteBalanceBuffers_as_IntPtrs,
					m_StripeCameraSettings.StripeCameraSensorHeightPX,
					m_MirrorUpDown,
					m_ScanModeInspectionSettings.GlobalStripeOffset,
					m_ScanModeInspectionSettings.StripeOffsetArray(),
					firstRedX,
					firstRedY,
					(float)K,
					whiteBalanceShiftDivider);
		}

		/// <summary>
		/// White-balance copy that passes a single skip-lines value (the first entry) and the
		/// settings' WhiteBalanceShiftDivider.
		/// </summary>
		public void CopyStripesWithWhiteBalance(ExclusiveNativeSnapshotBuffer aOutBuffer, long[] aTopLines, IntPtr[] aInputDatas, int[] stripeWidths)
		{
			CheckLeftPaddings();

			// Read once so the buffer-selection loop and the native call both use the same
			// sequence instance.
			var n_StripeCameraIdSequenceForCopyStripe = m_StripeCameraSettings.CameraIDSequenceForCopyStripe;
			foreach (var cameraindex in n_StripeCameraIdSequenceForCopyStripe)
			{
				whiteBalanceBuffers[cameraindex] = tsProductionData.Instance.UseWhiteBalanceShadowBuffer[cameraindex] ? tsMemory.Instance.WhiteBalanceShadowBuffer[cameraindex] : tsMemory.Instance.WhiteBalanceBuffer[cameraindex];
				whiteBalanceBuffers_as_IntPtrs[cameraindex] = whiteBalanceBuffers[cameraindex].MemoryPtr;
			}

			nqBaseAlgorithms.CopyStripeWithWhiteBalance(aOutBuffer.MemoryPtr,
					aTopLines,
					aOutBuffer.CircularRowsMask,
					aInputDatas,
					m_ScanModeInspectionSettings.CameraStripeHeight_lines,
					m_StripeCameraSettings.StripeCameraSensorWidthPX,
					m_ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels,
					n_StripeCameraIdSequenceForCopyStripe,
					m_LeftPaddings,
					stripeWidths,
					tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe[0],
					whiteBalanceBuffers_as_IntPtrs,
					m_StripeCameraSettings.StripeCameraSensorHeightPX,
					m_MirrorUpDown,
					m_ScanModeInspectionSettings.GlobalStripeOffset,
					m_ScanModeInspectionSettings.StripeOffsetArray(),
					m_StripeCameraSettings.WhiteBalanceShiftDivider);
		}

		/// <summary>
		/// Vision white-balance copy; identical to CopyStripesWithWhiteBalance except that it
		/// passes the whole skip-lines array.
		/// </summary>
		public void CopyStripesVisionWithWhiteBalance(ExclusiveNativeSnapshotBuffer aOutBuffer, long[] aTopLines, IntPtr[] aInputDatas, int[] stripeWidths)
		{
			CheckLeftPaddings();

			var n_StripeCameraIdSequenceForCopyStripe = m_StripeCameraSettings.CameraIDSequenceForCopyStripe;
			foreach (var cameraindex in n_StripeCameraIdSequenceForCopyStripe)
			{
				whiteBalanceBuffers[cameraindex] = tsProductionData.Instance.UseWhiteBalanceShadowBuffer[cameraindex] ? tsMemory.Instance.WhiteBalanceShadowBuffer[cameraindex] : tsMemory.Instance.WhiteBalanceBuffer[cameraindex];
				whiteBalanceBuffers_as_IntPtrs[cameraindex] = whiteBalanceBuffers[cameraindex].MemoryPtr;
			}

			nqBaseAlgorithms.CopyStripeVisionWithWhiteBalance(aOutBuffer.MemoryPtr,
					aTopLines,
					aOutBuffer.CircularRowsMask,
					aInputDatas,
					m_ScanModeInspectionSettings.CameraStripeHeight_lines,
					m_StripeCameraSettings.StripeCameraSensorWidthPX,
					m_ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels,
					n_StripeCameraIdSequenceForCopyStripe,
					m_LeftPaddings,
					stripeWidths,
					tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe,
					whiteBalanceBuffers_as_IntPtrs,
					m_StripeCameraSettings.StripeCameraSensorHeightPX,
					m_MirrorUpDown,
					m_ScanModeInspectionSettings.GlobalStripeOffset,
					m_ScanModeInspectionSettings.StripeOffsetArray(),
					m_StripeCameraSettings.WhiteBalanceShiftDivider);
		}
	}
}

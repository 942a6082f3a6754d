/*
 * Shows the latest defect-result image over the reference image in a borderless window, and draws
 * lane dividers on a separate indexed-color overlay. Lane positions are copied into a snapshot at
 * construction and again whenever the lane service reports a change while the window is loaded.
 * The overlay is rebuilt only when the image size, the lanes or the rotation setting change. On
 * deactivation the window shrinks to a small topmost tile at the left edge, and on activation it
 * restores its saved bounds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Brilato.Core;
using Brilato.Core.SystemSettings;
using Brilato.Core.InspectionConfig;

using JalbeNix.ServiceRegistry;

using TubeSpeedBaseAlgorithms;
using TubeContracts.Configuration;
using System;
using static JalbeNix.ServiceRegistry.ServiceExtensions;
using IWebViewingSettings = Brilato.Core.IWebViewingSettings;

namespace TubeScan
{
	public partial class DefectWindowWPF : Window
	{
		private readonly Int32 DPI_X = GD.SystemParametersDpiX;
		private readonly Int32 DPI_Y = GD.SystemParametersDpiY;
		private WriteableBitmap defectImageBitmap;
        private WriteableBitmap referenceImageBitmap;
        private WriteableBitmap laneOverlayBitmap;
        private BitmapPalette laneOverlayBitmapBitmapPalette;
        /// <summary>
        /// Starts true so the first ShowDefectImage call builds the overlay.
        /// </summary>
        private bool lanePositionsChanged = true;
        private bool lastRotateLiveImage;
        /// <summary>
        /// Settings and services are resolved when the window is constructed; `as` leaves a field
        /// null when the registered object has another type.
        /// </summary>
        private IRollSettings m_RollSettings = Settings[SettingsType.RollLogic] as IRollSettings;
        private IWebViewingSettings m_WebViewingSetting = Settings[SettingsType.WebViewing] as IWebViewingSettings;
        private HardwareSettings m_HardwareSettings = Settings[SettingsType.Hardware] as HardwareSettings;
        private StripeCameraSettings m_StripeCameraSettings = Settings[SettingsType.STRIPECAMERA] as StripeCameraSettings;
        private IImageAcquisitionSettings m_ImageAcquisitionSettings = Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings;
        private ILaneService m_LaneService = Services[ServiceType.Lane] as ILaneService;
        private nqScanModeInspectionSetting m_ScanModeInspectionSettings = Settings[SettingsType.ScanModeInspection] as nqScanModeInspectionSetting;
		
        /// <summary>
        /// Bounds saved on deactivation and restored on activation.
        /// </summary>
        private double lastLeft;
		private double lastTop;
		private double lastWidth;
		private double lastHeight;

		public DefectWindowWPF()
		{
			this.InitializeComponent();

			this.lastLeft = this.Left;
			this.lastTop = this.Top;
			this.lastWidth = this.Width;
			this.lastHeight = this.Height;

            // Palette indices 0 to 254 are fully transparent and index 255 is turquoise at alpha
            // 128, so overlay bytes of 0 show nothing and 255 shows a half-transparent divider.
            List<Color> colors = new List<Color>(256);
            colors.AddRange(Enumerable.Repeat(Color.FromArgb(0, 0, 0, 0), 255));
            
            Color c = Colors.Turquoise;
            c.A = 128;
            colors.Add(c);

            this.laneOverlayBitmapBitmapPalette = new BitmapPalette(colors);
            // Takes a snapshot at construction so dividers can be drawn before any LanesChanged
            // event arrives.
            this.m_CurrentLanesSnapshot = CreateLaneDividerSnapshot();

            this.Loaded += this.DefectWindowWPF_Loaded;
            this.Unloaded += this.DefectWindowWPF_Unloaded;
		}

        private void DefectWindowWPF_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on Loaded and removed on Unloaded, so lane changes are tracked only while
            // the window is loaded.
            this.m_LaneService.LanesChanged += this.OnLanesChanged;
        }

        private void OnLanesChanged(object sender, Boolean e)
        {
            this.m_CurrentLanesSnapshot = CreateLaneDividerSnapshot();
            // Forces the overlay to be rebuilt on the next ShowDefectImage call.
            this.lanePositionsChanged = true;
        }

        private ILaneDivider[] m_CurrentLanesSnapshot;
        private ILaneDivider[] CreateLaneDividerSnapshot()
        {
            var dividers = new ILaneDivider[this.m_LaneService.LaneDividerCount];
            for (int i = 0; i < dividers.Length; i++)
            {
                dividers[i] = this.m_LaneService.GetViewLaneDivider(i);
            }
            return dividers;
        }

        private void DefectWindowWPF_Unloaded(object sender, RoutedEventArgs e)
        {
            this.m_LaneService.LanesChanged -= this.OnLanesChanged;
        }

        public void ShowReferenceImage()
        {
            this.referenceImageBitmap = new WriteableBitmap(
                GD.Memory.mReference.Width,
                this.m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines,
                this.DPI_X,
                this.DPI_Y,
                PixelFormats.Bgr32,
                null);
            // The source rectangle skips the extra lines at the top of the reference buffer.
            // Example: with 50 extra lines and a height of 4000, buffer rows 50 to 4049 are copied
            // to row 0 of the bitmap.
            var rect = new Int32Rect(0, GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat, GD.Memory.mReference.Width, this.m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines);
            GD.Memory.mReference.Lock();
            this.referenceImageBitmap.WritePixels(rect, GD.Memory.mReference.MemoryPtr, GD.Memory.mReference.Stride * GD.Memory.mReference.RowsInUse, GD.Memory.mReference.Stride, 0, 0);
            GD.Memory.mReference.Unlock();
            // Converts the percentage to WPF opacity, so 75 becomes 0.75.
            this.ReferenceImage.Opacity = GD.Settings.LRDefectWindowReferenceImageOpacityInPercent / 100.0;
            this.ReferenceImage.Source = this.referenceImageBitmap;
        }

		public void ShowDefectImage()
		{
			var defectImage = GD.Memory.mDefectResult;

			// Non-blocking: if the result buffer is busy, this call does nothing and the
			// previously shown image stays.
			if (!defectImage.TryLock(0))
				return;

			// Recolors the buffer in place, since source and destination are the same pointer.
			if (GD.Settings.LRDefectWindowDefectImageMonoColor != null)
				nqBaseAlgorithms.MultiColorToSpecificColor(defectImage.MemoryPtr, defectImage.MemoryPtr, defectImage.Width, defectImage.RowsInUse, (UInt32)GD.Settings.LRDefectWindowDefectImageMonoColor);

			nqBaseAlgorithms.SetAlphaWhereColor(defectImage.MemoryPtr, defectImage.MemoryPtr, defectImage.Width, defectImage.RowsInUse);

			// The bitmap is reused across calls and recreated, then reassigned to DefectImage,
			// only when the buffer size changes.
			if (this.defectImageBitmap == null || this.defectImageBitmap.PixelWidth != defectImage.ColumnsInUse || this.defectImageBitmap.PixelHeight != defectImage.RowsInUse)
			{
				this.defectImageBitmap = new WriteableBitmap(
					defectImage.ColumnsInUse,
					defectImage.RowsInUse,
					this.DPI_X,
					this.DPI_Y,
					PixelFormats.Bgra32,
					null);
				this.DefectImage.Source = this.defectImageBitmap;
			}

			var rect = new Int32Rect(0, 0 ,defectImage.ColumnsInUse, defectImage.RowsInUse);
			this.defectImageBitmap.WritePixels(rect, defectImage.MemoryPtr, defectImage.Stride * defectImage.RowsInUse, defectImage.Stride, 0, 0);
			// The buffer is unlocked here; the overlay code below uses only its dimensions.
			defectImage.Unlock();

            var rotateLiveImage = this.m_WebViewingSetting.RotateLiveImage;
            if (this.laneOverlayBitmap == null ||
                this.laneOverlayBitmap.PixelWidth != defectImage.ColumnsInUse ||
                this.laneOverlayBitmap.PixelHeight != defectImage.RowsInUse ||
                this.lanePositionsChanged ||
                this.lastRotateLiveImage != rotateLiveImage)
            {
                this.laneOverlayBitmap = new WriteableBitmap(
                    defectImage.ColumnsInUse,
                    defectImage.RowsInUse,
                    this.DPI_X,
                    this.DPI_Y,
                    PixelFormats.Indexed8,
                    this.laneOverlayBitmapBitmapPalette);

                // One byte per pixel for Indexed8, so the row stride equals ColumnsInUse.
                var pixels = new Byte[defectImage.ColumnsInUse * defectImage.RowsInUse];

                // Maps aligned-stripe pixels to displayed columns. Example: 1000 columns over an
                // aligned width of 4000 gives a scale of 0.25, so a left offset of 200 becomes 50.
                var scale = (Double)defectImage.ColumnsInUse / this.m_ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels;
                var offset = GD.Settings.LeftOffsetInReferenceImage * scale;

                // A divider's Screen value is scaled so that 1024 spans the used stripe width.
                // Example: a used width of 4096 with scale 0.25 gives 1 column per unit, so Screen
                // 512 with offset 50 lands at x = 562.
                var pixelPerLane = this.m_ScanModeInspectionSettings.StripeWidthTotalNumberOfUsedPixels / 1024.0 * scale;
                for (int i = 0; i < this.m_CurrentLanesSnapshot.Length; i++)
                {
                    var xPos = (Int32)(offset + this.m_CurrentLanesSnapshot[i].Screen * pixelPerLane);

                    // Dividers outside the image are clamped and drawn on the first or last
                    // column.
                    if (xPos < 0)
                    {
                        xPos = 0;
                    }
                    if (xPos >= defectImage.ColumnsInUse)
                    {
                        xPos = defectImage.ColumnsInUse - 1;
                    }
                    for (int y = 0; y < defectImage.RowsInUse; y++)
                    {
                        // Draws a full-height vertical line in palette index 255.
                        pixels[y * defectImage.ColumnsInUse + xPos] = 255;
                    }
                }

                // Reuses the defect image rectangle, which has the same size as the overlay.
                this.laneOverlayBitmap.WritePixels(rect, pixels, defectImage.ColumnsInUse, 0, 0);
                this.LaneOverlayImage.Source = this.laneOverlayBitmap;

                this.lanePositionsChanged = false;
                this.lastRotateLiveImage = rotateLiveImage;
            }

            // Refreshed every frame so opacity setting changes apply without reloading the
            // reference image.
            this.ReferenceImage.Opacity = GD.Settings.LRDefectWindowReferenceImageOpacityInPercent / 100.0;
        }

		public void ClearDefectImage()
		{
			// Dropping both bitmaps makes the next ShowDefectImage recreate them and rebuild the
			// overlay.
			this.DefectImage.Source = null;
			this.defectImageBitmap = null;
        
            this.LaneOverlayImage.Source = null;
            this.laneOverlayBitmap = null;
        }

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.DragMove();
		}

		private void Window_StateChanged(object sender, System.EventArgs e)
		{
			// Any maximize or minimize is reverted to the normal state.
			this.WindowState = WindowState.Normal;
		}

		private void Window_Activated(object sender, System.EventArgs e)
		{
			this.Left = this.lastLeft;
			this.Top = this.lastTop;

			this.Width = this.lastWidth;
			this.Height = this.lastHeight;

			this.Topmost = false;
		}
		
		/// <summary>
		/// Saves the bounds, then shrinks to 128 by 64 at the left edge and stays topmost, so the
		/// window remains reachable while inactive.
		/// </summary>
		private void Window_Deactivated(object sender, EventArgs e)
		{
			this.lastLeft = this.Left;
			this.lastTop = this.Top;

			this.lastWidth = this.Width;
			this.lastHeight = this.Height;

			this.Width = 128.0;
			this.Height = 64.0;

			this.Left = 0.0;
			this.Top = nqPresentation.MinimizedWindowIconTop;

			this.Topmost = true;
		}
	}
}

/*
 * Works out which part of a source image is shown in a screen area, and where it is drawn, from
 * the live-view zoom factor and centre. The effective zoom is the fit-to-screen factor times the
 * configured view zoom. Cropping clips the scaled image to the screen and centres the kept part on
 * the configured centre. It then shifts that part back inside the source and mirrors it when the
 * live image is rotated. The result is written back to the zoom settings as StrobeRect.
 */
using System;
using System.Windows;
using AuxiliaryFunctions.Extensions;
using JalbeNix.Core;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;

namespace TubeScan
{
    internal class StrobeWindowCropping
    {
        Size sourceSize;
        Rect usedRect;
        double zoom;
        double screenAreaWidth;
        double screenAreaHeight;
        double viewZoom;
        private IZoomConfig zoomSettings = ServiceExtensions.Settings[SettingsType.ZoomProperties] as IZoomConfig;
        private IWebViewingSettings m_WebViewingSetting = ServiceExtensions.Settings[SettingsType.WebViewingProperties] as IWebViewingSettings;
        public double ViewCenterX;
        public double ViewCenterY;

        public Size SourceSize
        {
            get { return sourceSize; }
            set
            {
                // The condition short-circuits, so when the size itself changes, the screen and
                // zoom values are not refreshed during this call.
                if (sourceSize != value || UpdateZoomSettings(new Size(screenAreaWidth, screenAreaHeight)))
                    Update(value);
            }
        }
        public Rect SourceRect { get { return usedRect;} }
        /// <summary>
        /// Centres the scaled crop in the screen area, with any unused margin split equally on both
        /// sides.
        /// </summary>
        public Rect DestinationRect { get { return new Rect((screenAreaWidth - usedRect.Width * zoom)/2, (screenAreaHeight - usedRect.Height * zoom)/2, usedRect.Width * zoom, usedRect.Height * zoom); } }
        public double Zoom { get { return zoom; } }

        public void UpdateScreen(Size s)
        {
            if (UpdateZoomSettings(s))
                Update(sourceSize);
        }
        /// <summary>
        /// Records the new screen size, zoom and centre, and returns true when any of them changed.
        /// It also returns true when the current crop is not valid, so the first call always
        /// computes one. The local viewZoom shadows the field, and this.viewZoom is the stored
        /// value.
        /// </summary>
        private bool UpdateZoomSettings(Size s)
        {
            double screenWidth = s.Width;
            double screenHeight = s.Height;
            double viewZoom = zoomSettings.LiveViewZoom;
            double viewCenterX = zoomSettings.LiveViewZoomCenterX;
            double viewCenterY = zoomSettings.LiveViewZoomCenterY;
            if (screenWidth != screenAreaWidth || screenHeight != screenAreaHeight 
                || viewZoom != this.viewZoom || viewCenterX != ViewCenterX || viewCenterY != ViewCenterY)
            {
                screenAreaWidth = screenWidth;
                screenAreaHeight = screenHeight;
                this.viewZoom = viewZoom;
                ViewCenterX = viewCenterX;
                ViewCenterY = viewCenterY;
                return true;
            }
            return !usedRect.IsValid();
        }

        private void Update(Size value)
        {
            sourceSize = value;
            CalculateCropping();
        }

        /// <summary>
        /// Example: source 2000x1000, screen 1000x800 and view zoom 2 give a zoom of 1 and a kept
        /// area of 1000x800. With centre 0.5, 0.5 this is the rect (500, 100, 1000, 800).
        /// </summary>
        private void CalculateCropping()
        {
            Size size = CalculateInvisibleSize();
            double usedWidth = sourceSize.Width - size.Width;
            double usedHeight = sourceSize.Height - size.Height;
            double centerX = ViewCenterX * sourceSize.Width;
            double centerY = ViewCenterY * sourceSize.Height;
            Rect rect = new Rect(centerX - usedWidth / 2, centerY - usedHeight / 2, usedWidth, usedHeight);
            // A crop that runs past the left or top edge is shifted back to 0, and one that runs
            // past the right or bottom edge is shifted back inside the source. The kept size never
            // exceeds the source, so both shifts cannot conflict.
            rect.Offset(rect.X < 0 ? -rect.X : 0, rect.Y < 0 ? -rect.Y : 0);
            rect.Offset(rect.Right > sourceSize.Width ? -(rect.Right - sourceSize.Width):0, rect.Bottom > sourceSize.Height ? -(rect.Bottom - sourceSize.Height):0);
            if (m_WebViewingSetting.RotateLiveImage)
                rect = new Rect((sourceSize.Width - rect.Left - rect.Width),  (sourceSize.Height - rect.Top - rect.Height), rect.Width, rect.Height);
            usedRect = rect;
            zoomSettings.StrobeRect = usedRect;
        }

        /// <summary>
        /// Also sets the zoom field as a side effect, and CalculateZoom relies on this. The
        /// invisible size is rounded up in source pixels, so the kept area may be up to one pixel
        /// smaller.
        /// </summary>
        private Size CalculateInvisibleSize()
        {
            zoom = GetStretchZoom() * viewZoom;
            var scaledWidth = sourceSize.Width * zoom;
            var scaledHeight = sourceSize.Height * zoom;
            var usedWidth = Math.Min(scaledWidth, screenAreaWidth);
            var usedHeight = Math.Min(scaledHeight, screenAreaHeight);
            var invisibleWidth = scaledWidth - usedWidth;
            var invisibleHeight = scaledHeight - usedHeight;
            return new Size(Math.Ceiling(invisibleWidth / zoom), Math.Ceiling(invisibleHeight / zoom));
        }

        public double GetStretchZoom()
        {
            double zoomX = screenAreaWidth / sourceSize.Width;
            double zoomY = screenAreaHeight / sourceSize.Height;
            return Math.Min(zoomX, zoomY);
        }

        /// <summary>
        /// Chooses a view zoom that makes rect fill the screen, capped at 8. For example, screen
        /// 1000x800 and rect 250x200 give 4, and with a stretch of 0.5 this becomes 8. It only
        /// updates the settings, and the crop is recalculated on the next UpdateScreen or
        /// SourceSize assignment.
        /// </summary>
        public void CalculateZoom(Rect rect)
        {
            double maxZoomLevel = Math.Min(screenAreaWidth / rect.Width, screenAreaHeight / rect.Height);
            var center = rect.Center();
            CalculateInvisibleSize();
            ZoomConfig config = new ZoomConfig
            {
                LiveViewZoomCenterX = center.X / sourceSize.Width,
                LiveViewZoomCenterY = center.Y / sourceSize.Height,
                LiveViewZoom = Math.Min(8.0, maxZoomLevel / GetStretchZoom())
            };
            zoomSettings.Assign(config);
        }

    }
}

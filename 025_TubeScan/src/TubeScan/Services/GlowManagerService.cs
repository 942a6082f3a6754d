using System;
using System.Windows;
using JalbeNix.ServiceRegistry;
using TubeContracts.Helpers;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Pattern;

namespace TubeScan.Services
{
    /// <summary>
    /// Holds the defect view: the online strobe (the latest image of the selected source, kept while
    /// the pharma view is frozen), the last defective one, and an offline image that is shown instead
    /// of the online one between StartOfflineImage and StopOfflineImage.
    /// </summary>
    internal class GlowManagerService : IGlowManagerService, IService
    {
        private readonly object m_Lock = new object();
        private StrobeView m_OnlineView;
        private StrobeView m_OfflineView;
        private StrobeView m_LastDefectView;
        private Rect? m_ManualZoom;

        public GlowManagerService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.GlowManager;

        public event ZoomChangedEventHandler ManualZoomChanged = (s, e) => { };

        public event Action ManualDefectConfirmationRequested = () => { };

        public Size ViewSize { get; set; }

        public IStrobeView CurrentView
        {
            get { lock (m_Lock) return m_OfflineView ?? m_OnlineView; }
        }

        public IStrobeView LastDefectView
        {
            get { lock (m_Lock) return m_LastDefectView; }
        }

        public OnlineSource OnlineSource { get; set; }

        public int NextViewID { get; private set; }

        public Rect? ManualZoom
        {
            get => m_ManualZoom;
            set
            {
                m_ManualZoom = value;
                ManualZoomChanged(this, new TypedEventArgs<Rect?>(value));
            }
        }

        public bool PharmaFreeze { get; set; }

        public bool WaitForManualDefectConfirmation { get; set; }

        /// <summary>
        /// Widens the zoom rectangle about its centre to the aspect of the view, no larger than the
        /// reference rectangle, and moves it inside that. An empty zoom or view gives the reference
        /// rectangle.
        /// </summary>
        public Rect OptimizeZoom(Rect refRect, Size viewSize, Rect zoomRect)
        {
            if (zoomRect.IsEmpty || viewSize.IsEmpty || viewSize.Width <= 0 || viewSize.Height <= 0)
            {
                return refRect;
            }
            double aspect = viewSize.Width / viewSize.Height;
            double width = Math.Min(Math.Max(zoomRect.Width, zoomRect.Height * aspect), refRect.Width);
            double height = Math.Min(Math.Max(zoomRect.Height, zoomRect.Width / aspect), refRect.Height);
            double x = zoomRect.X + (zoomRect.Width - width) / 2;
            double y = zoomRect.Y + (zoomRect.Height - height) / 2;
            x = Math.Max(refRect.Left, Math.Min(x, refRect.Right - width));
            y = Math.Max(refRect.Top, Math.Min(y, refRect.Bottom - height));
            return new Rect(x, y, width, height);
        }

        public void ResetOnlineImage()
        {
            lock (m_Lock)
            {
                m_OnlineView = null;
                m_LastDefectView = null;
            }
        }

        /// <summary>
        /// Images of the other source, and all while the pharma view is frozen, are dropped. A
        /// defective image asks for the operator's confirmation when that is awaited.
        /// </summary>
        public void SetOnlineImage(OnlineSource source, IInspectionResult repeat, IExclusiveNativeBuffer background, IExclusiveNativeBuffer foreground, int regX, IWasteInfo defectInfo)
        {
            if (source != OnlineSource || PharmaFreeze)
            {
                return;
            }
            var view = CreateView(background, foreground, null, regX, defectInfo, long.MaxValue);
            lock (m_Lock)
            {
                m_OnlineView = view;
                if (view.IsDefective)
                    m_LastDefectView = view;
            }
            if (view.IsDefective && WaitForManualDefectConfirmation)
            {
                ManualDefectConfirmationRequested();
            }
        }

        public void StartOfflineImage(IExclusiveNativeBuffer background, IExclusiveNativeBuffer foreground, int regX, IWasteInfo defectInfo, IExclusiveNativeBuffer reference = null, long processed = long.MaxValue)
        {
            var view = CreateView(background, foreground, reference, regX, defectInfo, processed);
            lock (m_Lock)
            {
                m_OfflineView = view;
            }
        }

        public void StopOfflineImage()
        {
            lock (m_Lock)
            {
                m_OfflineView = null;
            }
        }

        private StrobeView CreateView(IExclusiveNativeBuffer background, IExclusiveNativeBuffer foreground, IExclusiveNativeBuffer reference, int regX, IWasteInfo defectInfo, long processed)
        {
            int id;
            lock (m_Lock)
            {
                id = NextViewID++;
            }
            return new StrobeView(this, id, background, foreground, reference, regX, defectInfo, processed);
        }

        /// <summary>
        /// One strobe as the manager holds it; background, foreground and reference share its ID.
        /// </summary>
        private class StrobeView : IStrobeView
        {
            private readonly GlowManagerService m_Manager;

            public StrobeView(GlowManagerService manager, int id, IExclusiveNativeBuffer background, IExclusiveNativeBuffer foreground, IExclusiveNativeBuffer reference, int regX, IWasteInfo defectInfo, long processed)
            {
                m_Manager = manager;
                BackgroundID = ForegroundID = id;
                ReferenceID = reference == null ? -1 : id;
                Background = background;
                Foreground = foreground;
                Reference = reference;
                RegX = regX;
                DefectInfo = defectInfo;
                ProcessedLine = processed;
            }

            public bool IsDefective => DefectInfo != null;
            public int BackgroundID { get; }
            public int ForegroundID { get; }
            public int ReferenceID { get; }
            public IWasteInfo DefectInfo { get; }
            public IExclusiveNativeBuffer Background { get; }
            public IExclusiveNativeBuffer Foreground { get; }
            public IExclusiveNativeBuffer Reference { get; }
            public int RegX { get; }
            public long ProcessedLine { get; }

            public Rect UnzoomedRect => Background == null ? Rect.Empty : new Rect(0, 0, Background.Width, Background.Height);

            /// <summary>
            /// The manual zoom when asked for and set; otherwise the whole image (the waste info
            /// carries no defect areas to zoom to), each fitted to the view.
            /// </summary>
            public Rect GetZoomedRect(Size viewSize, ZoomMode mode)
            {
                var manualZoom = m_Manager.ManualZoom;
                var zoom = mode.HasFlag(ZoomMode.ManualZoom) && manualZoom.HasValue ? manualZoom.Value : UnzoomedRect;
                return m_Manager.OptimizeZoom(UnzoomedRect, viewSize, zoom);
            }
        }
    }
}

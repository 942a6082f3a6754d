using System;
using System.Drawing;
using JalbeNix.ServiceRegistry;
using Native;
using TubeContracts.Configuration;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.ReferenceImage;
using TubeContracts.Structs;

namespace Brilato.Core.Services
{
    /// <summary>
    /// Holds the current reference image (a ReferenceRepeatInfo) and its registration. The repeat
    /// pipeline hands it a new reference (TakeNewReferenceImage) once TakeNewReference is set, the
    /// main window resets it; the views, lanes, zones, QLink and waste detection read it and
    /// follow its change events.
    /// </summary>
    public class ReferenceImageService : TubeContracts.Pattern.NotifyPropertyChanged, IReferenceImageProvider, IService
    {
        private IReferenceRepeatInfo m_Info = ReferenceRepeatInfo.Empty;
        private bool m_TakeNewReference;
        private int m_CameraRepeatY;

        public ReferenceImageService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.ReferenceImage;

        public event Action ReferenceImagePresentChanged = () => { };
        public event TubeContracts.Inspection.ReferenceImage.ReferenceImageChangedEventHandler ReferenceImageChanged = (present, repeatNumber, quality) => { };
        public event Action ReferenceImageRequested = () => { };
        public event Action<AutoMatrixState> AutoMatrixChanged = s => { };

        public bool TakeNewReference
        {
            get { return m_TakeNewReference; }
            set { SetProperty(ref m_TakeNewReference, value); }
        }

        public bool ReferenceImagePresent => !m_Info.IsEmpty;

        /// <summary>
        /// Line offset of the repeat in the camera stripes; the main window shifts every snapshot
        /// by it, and a change makes the min/max images be generated again.
        /// </summary>
        public int CameraRepeatY
        {
            get { return m_CameraRepeatY; }
            set { SetProperty(ref m_CameraRepeatY, value); }
        }

        public bool NeedsSecondGrab { get; set; }

        public int[] HistogramRefXData { get; set; }

        public int[] HistogramRefYData { get; set; }

        public IReferenceRepeatInfo ReferenceImageInfo => m_Info;

        public double FineRegistrationPrecision => m_Info.FineRegistrationPrecision;

        public bool VeryFirstReferenceImageHasBeenTaken { get; set; }

        /// <summary>
        /// The selected repeat of the reference; null while there is none.
        /// </summary>
        public IExclusiveNativeBuffer ReferenceImage => m_Info.CurrentSelection;

        public sRegistration ReferenceRegistrationXY => m_Info.Registration;

        public (IExclusiveNativeBuffer exclusiveBuffer, Rectangle exclusiveRoI) GetReferenceImageWithRect()
        {
            return (ReferenceImage, new Rectangle(0, 0, m_Info.ColumnsInUse, m_Info.RowsInUse));
        }

        /// <summary>
        /// Tells the views to draw the reference again (zones or overlays changed).
        /// </summary>
        public void RefreshReferenceImage()
        {
            NotifyPropertyChange(nameof(ReferenceImage));
            ReferenceImageChanged(ReferenceImagePresent, (ulong)m_Info.RepeatNumber, m_Info.FineRegistrationPrecision);
        }

        /// <summary>
        /// Takes the snapshot of this repeat (stacked RepeatsInReferenceImage times) as the new
        /// reference and ends the request for one.
        /// </summary>
        public bool TakeNewReferenceImage(IRepeatSettings repeatSettings, sRegistration reg, double precision, int repeatCounterTotal, IExclusiveNativeSnapshotBuffer exclusiveNativeSnapshotBuffer)
        {
            var inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;
            var scanModeSettings = repeatSettings[SettingsType.ScanMode] as IScanModeInspectionSetting;
            var statistics = ServiceExtensions.Services[ServiceType.Statistics] as IStatisticsService;

            var info = new ReferenceRepeatInfo(repeatCounterTotal, reg, precision, statistics.ProcessedLines,
                inspectionSettings.RepeatsInReferenceImage, (ExclusiveNativeSnapshotBuffer)exclusiveNativeSnapshotBuffer,
                scanModeSettings.StripeWidthTotalNumberOfUsedPixels, inspectionSettings.NumberOfVisibleExtraLinesBeforeAndAfterRepeat);
            if (info.IsEmpty)
                return false;

            SetReference(info);
            VeryFirstReferenceImageHasBeenTaken = true;
            TakeNewReference = false;
            return true;
        }

        public bool LoadReferenceImage(string fileName)
        {
            var info = ReferenceRepeatInfo.Load(fileName);
            if (info.IsEmpty)
                return false;

            SetReference(info);
            return true;
        }

        /// <summary>
        /// Runs the lane and/or matrix detection on the reference and keeps what it found.
        /// </summary>
        public void RunAutoMatrix(IReferenceRepeatInfo info, Rectangle roi, bool lane, bool matrix, bool notify = true)
        {
            if (notify)
                FireAutoMatrixChange(AutoMatrixState.Started);
            try
            {
                var webViewingSettings = ServiceExtensions.Settings[SettingsType.Web_Viewing] as IWebViewingSettings;
                var result = tsProductionData.Instance.ZoneProcessing.AutoMatrixDetectionCore(new nqZoneProcessing.AutoMatrixDetectionArguments()
                {
                    DoLabelTopCorrection = false,
                    DoLaneDetection = lane,
                    DoAutoMatrix = matrix,
                    SingleRepeat = info.CurrentSelection,
                    Roi = roi,
                    Rotated = webViewingSettings.RotateLiveImage
                });
                if (result == null)
                    return;

                if (lane && result.LaneDetectionSucceeded == true)
                {
                    (ServiceExtensions.Services[ServiceType.Lane] as JalbeNix.Lanes.LaneService).SetLanes(result.LaneDividerPositions, false, roi.Left, roi.Right);
                    info.LanesDetected = true;
                }
                if (matrix)
                    info.HasAutoMatrix = result.HasAutoMatrix;
            }
            finally
            {
                if (notify)
                    FireAutoMatrixChange(AutoMatrixState.Completed);
            }
        }

        public void FireAutoMatrixChange(AutoMatrixState newState)
        {
            AutoMatrixChanged(newState);
        }

        /// <summary>
        /// Drops the reference; the next one is taken when TakeNewReference is set again.
        /// </summary>
        public void ResetReferenceRepeat()
        {
            SetReference(ReferenceRepeatInfo.Empty);
        }

        public void DiscardReferenceImage()
        {
            TakeNewReference = false;
            ResetReferenceRepeat();
        }

        private void SetReference(IReferenceRepeatInfo info)
        {
            bool wasPresent = ReferenceImagePresent;
            m_Info = info;
            NotifyPropertyChange(nameof(ReferenceImageInfo));
            if (wasPresent != ReferenceImagePresent)
            {
                NotifyPropertyChange(nameof(ReferenceImagePresent));
                ReferenceImagePresentChanged();
            }
            ReferenceImageChanged(ReferenceImagePresent, (ulong)info.RepeatNumber, info.FineRegistrationPrecision);
        }
    }
}

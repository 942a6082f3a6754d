/*
 * Owns the zone pixel map, a native buffer as wide as the aligned stripe width and as tall as the
 * maximum camera repeat height, and keeps it in step with job files and settings. The constructor
 * registers the service, and Initialize must then succeed before anything else. Initialize looks
 * up its settings and services, builds the buffer and subscribes to job load, job save and the two
 * settings objects. A job load fills the buffer from ZonePixelMap.png in the job directory, and a
 * job save writes it back. A width or height change replaces the buffer with a blank one.
 */
using Native;
using JalbeNix.ServiceRegistry;
using NLog;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Inspection.ReferenceImage;
using TubeTraverse;
using static JalbeNix.ServiceRegistry.ServiceExtensions;
using Image = Brilato.Core.ImageProcessing.Image;

namespace Brilato.Core
{
    public class ZoneMapService : IInitializableService, IService, IDisposable
    {
        public const string ZONE_PIXEL_MAP_FILE_NAME = "ZonePixelMap.png";

        private static Logger log = LogManager.GetCurrentClassLogger();

        private ZoneSettings m_ZoneSettings;

        private IStorageService m_StorageService;

        private IScanModeInspectionSetting m_ScanModeInspectionSettings;

        private IImageAcquisitionSettings m_AcquisitionSettings;

        private IRollSettings m_RollSettings;

        private IStatusMessageService m_StatusMessageService;

        private IReferenceImageService m_ReferenceImageService;

        private IDistortionService m_DistortionService;

        private ILaneService m_LaneService;

        private ExclusiveNativeBuffer m_ZonePixelMap;

        private bool m_disposed;

        public ServiceType ServiceType
        {
            get
            {
                return ServiceType.MapService;
            }
        }

        public ExclusiveNativeBuffer ZonePixelMap
        {
            get
            {
                return m_ZonePixelMap;
            }
        }

        /// <summary>
        /// True only once every settings object and service has been found. Initialize uses it both
        /// to skip repeat calls and to stop before building the buffer.
        /// </summary>
        public bool Initialized
        {
            get
            {
                if (m_ZoneSettings != null && m_StorageService != null && m_ScanModeInspectionSettings != null && m_RollSettings != null && m_StatusMessageService != null && m_ReferenceImageService != null && m_LaneService != null && m_DistortionService != null)
                {
                    return m_AcquisitionSettings != null;
                }
                return false;
            }
        }

        public ZoneMapService()
        {
            this.Register();
        }

        /// <summary>
        /// After a full setup, repeat calls do nothing. If any registry lookup still returns null,
        /// it returns before creating the buffer or subscribing to events, so it can be called
        /// again once the missing entries are registered.
        /// </summary>
        public void Initialize()
        {
            if (Initialized)
            {
                return;
            }
            m_ZoneSettings = (Settings[SettingsType.ZoneSettings] as ZoneSettings);
            m_StorageService = (ServiceExtensions.Services[ServiceType.Storage] as IStorageService);
            m_ScanModeInspectionSettings = (Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting);
            m_RollSettings = (Settings[SettingsType.RollSettings] as IRollSettings);
            m_StatusMessageService = (ServiceExtensions.Services[ServiceType.StatusMessage] as IStatusMessageService);
            m_ReferenceImageService = (ServiceExtensions.Services[ServiceType.ReferenceImage] as IReferenceImageService);
            m_DistortionService = (ServiceExtensions.Services[ServiceType.Distortion] as IDistortionService);
            m_LaneService = (ServiceExtensions.Services[ServiceType.Lane] as ILaneService);
            m_AcquisitionSettings = (Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings);
            if (!Initialized)
            {
                return;
            }
            m_ZonePixelMap = new ExclusiveNativeBuffer("m_ZonePixelMapInitialized", m_ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels, m_RollSettings.MaxCameraRepeatHeight_lines, 4, false, false, true);
            // The subscriptions come after the buffer exists, because every handler uses
            // m_ZonePixelMap.
            m_StorageService.JobLoad += OnLoadJob;
            m_StorageService.JobSave += OnSaveJob;
            m_ScanModeInspectionSettings.PropertyChanged += OnScanModeInspectionSettingsChanged;
            m_RollSettings.PropertyChanged += OnRollSettingsChanged;
        }

        private void OnRollSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            // A null or empty property name signals that all properties changed, so it is handled
            // like a change to the repeat height. Any other name is ignored.
            if (propertyName != "MaxCameraRepeatHeight_lines" && propertyName != null && !(propertyName == ""))
            {
                return;
            }

            var maxRepeatHeight = m_RollSettings.MaxCameraRepeatHeight_lines;
            
            // Only a real height change replaces the buffer; the width is re-read from the current
            // scan mode settings.
            if (m_ZonePixelMap.Height != maxRepeatHeight)
            {
                // The old buffer is disposed and replaced here, and its contents are
                // lost; the map has to be reloaded or redrawn.
                m_ZonePixelMap.Dispose();
                m_ZonePixelMap = new ExclusiveNativeBuffer("m_ZonePixelMap_RepeatHeightChanged", 
                    m_ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels, maxRepeatHeight, 4, false, false, true);
            }
        }

        private void OnScanModeInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            // Same filter as the roll handler: only the width property, or a null or empty name,
            // gets past this check.
            if (propertyName != "AlignedStripeWidthTotalNumberOfUsedPixels" && propertyName != null && !(propertyName == ""))
            {
                return;
            }

            var width = m_ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels;
            
            // A new width gives a new, empty buffer with the current repeat height. The old
            // contents are lost, as in the height handler.
            if (m_ZonePixelMap.Width != width)
            {
                m_ZonePixelMap.Dispose();
                m_ZonePixelMap = new ExclusiveNativeBuffer("m_ZonePixelMap_WidthChanged", width, m_RollSettings.MaxCameraRepeatHeight_lines, 4, false, false, true);
            }
        }

        /// <summary>
        /// Resets the buffer to byte.MaxValue, then copies in the PNG from the directory if its
        /// size fits. The expected height is the reference image's rows in use, or the live
        /// snapshot height when no reference image exists. For example, with an empty reference, a
        /// live snapshot height of 2000 and a buffer width of 4096, only a 4096 by 2000 image is
        /// loaded.
        /// </summary>
        public void LoadZonePixelMap(string directory)
        {
            string fileName = CreatePixelMapFilename(directory);
            ExclusiveNativeBuffer zonePixelMap = m_ZonePixelMap;
            zonePixelMap.Clear(byte.MaxValue);

            IReferenceRepeatInfo referenceRepeatInfo = m_ReferenceImageService.ReferenceImageInfo;
            int expectedHeight = referenceRepeatInfo.IsEmpty ? m_AcquisitionSettings.LiveSnapshotHeight : referenceRepeatInfo.RowsInUse;

            if (File.Exists(fileName))
            {
                try
                {
                    var image = new Image(fileName);
                    if (image.Width == zonePixelMap.Width && image.Height == expectedHeight)
                    {
                        zonePixelMap.FromBitmap(image.Bitmap, true);
                    }
                    else
                    {
                        log.Warn("Clearing zone pixel map '{0}' due to mismatch between expected (w = {1}, h = {2}) and loaded image dimensions (w = {3}, h = {4}).",
                            fileName, zonePixelMap.Width, expectedHeight, image.Width, image.Height);
                        // A wrong-sized file leaves the map cleared and, through
                        // ClearZonePixelMap, also invalidates the file-stored settings.
                        ClearZonePixelMap();
                    }

                    image.Dispose();
                    // Both the matching and the mismatching case return here. The RowsInUse and
                    // ColumnsInUse assignments below therefore run only when no file exists or
                    // reading it threw.
                    return;
                }
                catch (Exception ex)
                {
                    log.Warn(ex, "ZonePixelMap corrupt.");
                    ClearZonePixelMap();
                }
            }
            // Without a usable file the map stays filled with byte.MaxValue, but its used area is
            // still set to the expected size. SaveZonePixelMap then does not skip it as empty, as
            // long as that size is not zero.
            m_ZonePixelMap.RowsInUse = expectedHeight;
            m_ZonePixelMap.ColumnsInUse = zonePixelMap.Width;
        }

        public void ClearZonePixelMap()
        {
            // The null check lets this run before Initialize has built the buffer.
            m_ZonePixelMap?.Clear(byte.MaxValue);
            Settings.Invalidate(StoreIn.File);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The buffer is disposed only on the Dispose() path; the finalizer path releases nothing.
        /// Either way the object is marked disposed, so a second Dispose() call skips the buffer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed && disposing)
            {
                m_ZonePixelMap.Dispose();
            }
            m_disposed = true;
        }

        ~ZoneMapService()
        {
            Dispose(false);
        }

        /// <summary>
        /// Writes the buffer into the given directory as ZonePixelMap.png. It skips a missing
        /// buffer or one with no rows or columns in use. If the conversion gives no bitmap, the
        /// user sees a popup instead.
        /// </summary>
        private void SaveZonePixelMap(string aFullPath)
        {
            ExclusiveNativeBuffer zonePixelMap = m_ZonePixelMap;
            if (zonePixelMap == null || zonePixelMap.RowsInUse == 0 || zonePixelMap.ColumnsInUse == 0)
            {
                return;
            }
            Bitmap bitmap = zonePixelMap.ToBitmap();

            if (bitmap != null)
            {
                bitmap.Save(CreatePixelMapFilename(aFullPath));
                bitmap.Dispose();
                return;
            }

            m_StatusMessageService.PopupMessage("Couldn't save zone image");
        }

        public void FillZonePixelMap(Image image)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }
            // Unlike LoadZonePixelMap, this makes no size check: the image goes straight into the
            // buffer, and then the file-stored settings are invalidated.
            m_ZonePixelMap.FromBitmap(image.Bitmap, false);
            Settings.Invalidate(StoreIn.File);
        }

        /// <summary>
        /// Both job handlers pass the job's directory, to which CreatePixelMapFilename adds
        /// ZonePixelMap.png.
        /// </summary>
        private void OnSaveJob(IStorage obj)
        {
            SaveZonePixelMap(obj.Info.Directory);
        }

        private void OnLoadJob(IStorage obj)
        {
            LoadZonePixelMap(obj.Info.Directory);
        }

        private static string CreatePixelMapFilename(string path)
        {
            return Path.Combine(path, ZONE_PIXEL_MAP_FILE_NAME);
        }
    }
}

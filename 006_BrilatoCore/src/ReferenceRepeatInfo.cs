/*
 * Holds a reference image made of several stacked repeats, together with the registration and
 * detection state that belongs to it. The master buffer is either built from a live snapshot in
 * the constructor or loaded from a bitmap and its JSON sidecar, and Save writes that pair back.
 * The current selection is a snapshot into the master that starts at CameraRepeatY and is
 * RowsInUse tall. CreateForYOffset makes a sibling that shares the master but starts at a
 * different row. An instance without a master counts as empty, and Load and CreateForYOffset
 * return the shared Empty instance when they cannot produce a real one.
 */
using Newtonsoft.Json;
using Native;
using System;
using System.Drawing;
using System.IO;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection.ReferenceImage;
using TubeContracts.Structs;
using JalbeNix.ServiceRegistry;
using NLog;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core
{
    public class ReferenceRepeatInfo : IReferenceRepeatInfo
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Full reference image holding all stacked repeats; null means the instance is empty.
        /// </summary>
        private ExclusiveNativeBuffer m_Master;

        /// <summary>
        /// Window into m_Master that covers one repeat's rows, starting at CameraRepeatY.
        /// </summary>
        private ExclusiveNativeBuffer m_CurrentSelection;

        /// <summary>
        /// Returns Empty instead of throwing: any exception while reading the bitmap, the settings
        /// or the JSON is logged as a warning.
        /// </summary>
        public static ReferenceRepeatInfo Load(string fileName)
        {
            try
            {
                Bitmap bitmap = new Bitmap(fileName);
                IInspectionSettings settings = (Settings[SettingsType.Inspection] as IInspectionSettings);
                IImageAcquisitionSettings imageAcquisitionSettings = (Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings);
                AutoMatrixDetectionSettings autoMatrixSettings = Settings[SettingsType.AutoMatrix] as AutoMatrixDetectionSettings;
                IScanModeInspectionSetting scanModeSettings = Settings[SettingsType.ScanMode] as IScanModeInspectionSetting;
                ILane[] inspectionLanes = (ServiceExtensions.Services[ServiceType.LaneService] as ILaneService).GetInspectionLanes();
                // At least two camera repeats must fit in the image; with a corrected repeat
                // height of 1000 lines, a 1999-line bitmap is rejected.
                if (bitmap.Height < 2 * imageAcquisitionSettings.CameraRepeatHeightCorrected_lines)
                {
                    bitmap.Dispose();
                    return Empty;
                }

                // The width comes from the aligned stripe width setting rather than from the
                // bitmap, at 4 bytes per pixel.
                ExclusiveNativeBuffer master = new ExclusiveNativeBuffer(
                    "ReferenceRepeatInfo_loaded_" + System.IO.Path.GetFileNameWithoutExtension(fileName),
                    scanModeSettings.AlignedStripeWidthTotalNumberOfUsedPixels,
                    bitmap.Height, 4, false, false);
                master.FromBitmap(bitmap);
                master.ColumnsInUse = master.Width;
                bitmap.Dispose();


                // RepeatsInReference is capped by how many whole repeats the bitmap holds: with
                // the setting at 3, a 2500-line bitmap and 1000-line repeats, 2500 / 1000 = 2 and
                // Min(3, 2) = 2.
                var res = new ReferenceRepeatInfo()
                {
                    FineRegistrationPrecision = 1.0,
                    RepeatsInReference = Math.Min(settings.RepeatsInReferenceImage, master.Height / imageAcquisitionSettings.CameraRepeatHeightCorrected_lines),
                    ColumnsInUse = scanModeSettings.StripeWidthTotalNumberOfUsedPixels,
                    RowsInUse = imageAcquisitionSettings.CameraRepeatHeightCorrected_lines,
                    VisibleExtraLines = settings.NumberOfVisibleExtraLinesBeforeAndAfterRepeat,
                    HasAutoMatrix = autoMatrixSettings.Enabled,
                    AutoMatrixRoi = Rectangle.FromLTRB(inspectionLanes.GetLeftInspectionLaneBoundary(), 0, inspectionLanes.GetRightInspectionLaneBoundary(), imageAcquisitionSettings.CameraRepeatHeightCorrected_lines)
                };

                // load default data from json
                if (File.Exists(fileName + ".json"))
                {
                    // When a sidecar deserializes to an object, the instance built above is thrown
                    // away and the JSON values are used instead, so only the fields assigned
                    // afterwards come from the current settings.
                    var jsonInfo = JsonConvert.DeserializeObject<ReferenceRepeatInfo>(File.ReadAllText(fileName + ".json"));
                    if (jsonInfo != null)
                    {
                        jsonInfo.RepeatNumber = 0;
                        jsonInfo.ProcessedLines = 0;
                        res= jsonInfo; // apply other values
                    }
                }

                // The buffers are never serialized, so they are attached after the JSON choice;
                // the selection uses CameraRepeatY and RowsInUse from whichever object was kept.
                res.m_Master = master;
                res.m_CurrentSelection = master.CreateBasedSnapshot(res.CameraRepeatY, res.RowsInUse, 0);
                // The column count is always taken from the current stripe settings, overriding
                // any saved value.
                res.ColumnsInUse = scanModeSettings.StripeWidthTotalNumberOfUsedPixels;
                return res;
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Error loading reference image {0}", fileName);
                return Empty;
            }
        }

        /// <summary>
        /// -1 marks a precision that was never set, as on Empty or on a JSON object that lacks the
        /// field.
        /// </summary>
        public double FineRegistrationPrecision { get; set; } = -1;

        /// <summary>
        /// Writes the master as an image and the public properties as JSON beside it, the pair Load
        /// reads back; m_Master is used without a check, so the instance must not be empty.
        /// </summary>
        public void Save(string fileName)
        {
            m_Master.ToBitmap().Save(fileName);
            // also serialize as json
            string config = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(fileName + ".json", config);
        }

        /// <summary>
        /// Used by the JSON deserializer in Load and by the object initializers; the instance it
        /// creates stays empty.
        /// </summary>
        public ReferenceRepeatInfo()
        {
        }

        /// <summary>
        /// Builds a reference from one snapshot repeat; if any of the three counts is zero or
        /// negative, the instance stays empty with all properties at their defaults.
        /// </summary>
        public ReferenceRepeatInfo(int repeatNumber, sRegistration reg, double precision, long processedLines, int repeatsInReferenceImage, ExclusiveNativeSnapshotBuffer snapshot, int columnsInUse, int visibleEx)
        {
            if (columnsInUse <= 0 || snapshot.RowsInUse <= 0 || repeatsInReferenceImage <= 0)
                return; // empty
            Created = DateTime.Now;
            RepeatsInReference = repeatsInReferenceImage;
            RepeatNumber = repeatNumber;
            ProcessedLines = processedLines;
            CameraRepeatY = 0;
            FineRegistrationPrecision = precision;
            Registration = reg;
            ColumnsInUse = columnsInUse;
            RowsInUse = snapshot.RowsInUse;
            VisibleExtraLines = visibleEx;

            // The master is tall enough for the snapshot's rows stacked repeatsInReferenceImage
            // times (3 repeats of 1000 rows give 3000 rows) and as wide as the whole snapshot,
            // even when fewer columns are in use.
            int height = repeatsInReferenceImage * snapshot.RowsInUse;
            int width = snapshot.Width;
            m_Master = new ExclusiveNativeBuffer("ReferenceRepeatInfo.m_Master", width, height, 4, false);
            nqUtilities.CopyBufferNTimesLength(snapshot, m_Master, repeatsInReferenceImage, columnsInUse);
            m_Master.RowsInUse = height;
            // CameraRepeatY was just set to 0, so the selection starts at the first repeat.
            m_CurrentSelection = m_Master.CreateBasedSnapshot(CameraRepeatY, snapshot.RowsInUse, 0);
        }

        /// <summary>
        /// Copies this reference with a selection starting at cameraRepeatY; the new instance
        /// refers to the same master, and the selection height follows the current selection rather
        /// than RowsInUse.
        /// </summary>
        public ReferenceRepeatInfo CreateForYOffset(int cameraRepeatY)
        {
            if (m_Master == null)
                return Empty;

            var res = new ReferenceRepeatInfo()
            {
                RepeatNumber = RepeatNumber,
                ProcessedLines = ProcessedLines,
                CameraRepeatY = cameraRepeatY,
                FineRegistrationPrecision = FineRegistrationPrecision,
                Registration = Registration,
                m_Master = m_Master,
                ColumnsInUse = ColumnsInUse,
                RowsInUse = RowsInUse,
                Created = Created,
                RepeatsInReference = RepeatsInReference,
                HasAutoMatrix = HasAutoMatrix,
                LabelTopDetected = LabelTopDetected,
                LanesDetected = LanesDetected,
                WebDetected = WebDetected,
                AutoMatrixRoi = AutoMatrixRoi,
                VisibleExtraLines = VisibleExtraLines,
                m_CurrentSelection = m_Master.CreateBasedSnapshot(cameraRepeatY, m_CurrentSelection.RowsInUse, 0)
            };
            return res;
        }

        /// <summary>
        /// True for Empty, for failed loads and for instances constructed with invalid counts.
        /// </summary>
        public bool IsEmpty => m_Master == null;

        /// <summary>
        /// The current repeat number
        /// </summary>
        public int RepeatNumber { get; set; }

        public int ColumnsInUse { get; set; }

        public int RepeatsInReference { get; set; }

        public int RowsInUse { get; set; }

        public System.DateTime Created { get; set; }

        /// <summary>
        /// JsonIgnore keeps both buffers out of the sidecar written by Save.
        /// </summary>
        [JsonIgnore]
        public IExclusiveNativeBuffer CurrentSelection => m_CurrentSelection;

        [JsonIgnore]
        public IExclusiveNativeBuffer Master => m_Master;

        /// <summary>
        /// The estimated line number in camera space
        /// </summary>
        public long LineNumberOfReferenceImage => ProcessedLines + CameraRepeatY + Registration.RegY;

        /// <summary>
        /// A single static instance with no master and a precision of -1.
        /// </summary>
        public static ReferenceRepeatInfo Empty { get; } = new ReferenceRepeatInfo();
        public sRegistration Registration { get; set; }
        public long ProcessedLines { get; set; }
        /// <summary>
        /// Start row of CurrentSelection inside the master; together with ProcessedLines and
        /// Registration.RegY it gives LineNumberOfReferenceImage, e.g. 50000 + 200 + 15 = 50215.
        /// </summary>
        public int CameraRepeatY { get; set; }
        public bool HasAutoMatrix { get; set; }
        public bool LabelTopDetected { get; set; }
        public bool LanesDetected { get; set; }
        public bool WebDetected { get; set; }

        /// <summary>
        /// Load sets this from the left and right inspection lane boundaries over one repeat's
        /// height, unless a JSON sidecar replaced the object.
        /// </summary>
        public Rectangle AutoMatrixRoi { get; set; }

        public int VisibleExtraLines { get; set; }
    }
}

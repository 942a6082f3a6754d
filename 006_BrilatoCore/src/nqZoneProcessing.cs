/*
 * Builds and renders zone data for one repeat image. It keeps the repeat image and derives gray,
 * edge and contour byte buffers from it. It extracts label areas either automatically or from
 * user-drawn contours, and it writes zone colours into the main window image, the zone editor
 * bitmap and the inspection zone buffer. UpdateSingleRepeat has to run first: it sets the working
 * dimensions, sizes the buffers, builds the parallel tasks from those sizes and pre-computes the
 * edge image that ExtractLabels later thresholds. AutoMatrixDetectionCore chains
 * re-initialisation, label extraction, the label-top and lane-divider search and the clearing of
 * disabled lanes, and it leaves its result in the contour buffer that DrawMask, FillOverlayBuffer
 * and AutoMatrixDataToInspectionZones read. Settings and services are looked up in the service
 * registry on every access, several task managers are static and so shared by all instances, and
 * one lock object guards the GUI-facing steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AuxiliaryFunctions;
using AuxiliaryFunctions.CommandLineParser;
using AuxiliaryFunctions.IO;
using Native;
using Brilato.Core.Commands;
using TubeInterop;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.Features.Barcode;
using TubeContracts.Inspection.Features.OCR;
using TubeContracts.Inspection.ReferenceImage;
using JalbeNix.ServiceRegistry;
using Brilato.Core.ImageProcessing;
using TubeSystem;
using ImageUI;
using ImageUI.WpfControls;
using System.Drawing;
using System.Windows;
using System.Windows.Media.Imaging;
using System.IO;
using Image = Brilato.Core.ImageProcessing.Image;
using Region = Brilato.Core.ImageProcessing.Region;
using ImageTask = Brilato.Core.ImageProcessing.ImageTask;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Brilato.Core
{
    /// <summary>
    /// Management of zone editing grapic functionality
    /// </summary>
    public class nqZoneProcessing
    {
        /// <summary>
        /// Auto matrix result data
        /// </summary>
        public class AutoMatrixDetectionResult
        {
            /// <summary>
            /// LabelTop correction succeeded
            /// </summary>
            public bool? LabelTopCorrectionSucceeded { get; set; }

            /// <summary>
            /// LabelTop position of first continuous line from bottom
            /// </summary>
            public int LabelTopPosition { get; set; }

            /// <summary>
            /// Lane detection succeeded
            /// </summary>
            public bool? LaneDetectionSucceeded { get; set; }

            /// <summary>
            /// Indicates if result has new Auto Matrix Contour data.
            /// </summary>
            public bool HasAutoMatrix { get; set; }

            /// <summary>
            /// Lane divider positions
            /// </summary>
            public List<int> LaneDividerPositions { get; private set; }

            /// <summary>
            /// Lane divider positons from meaured positions of vertical continous lines. The list is sorted in ascending order.
            /// The following rules are applied:
            ///		1) The list cannot be empty; it will always contain at least one element.
            ///		2) The first element of the list defines the beginning of the first lane.
            ///		3) The last element of the list defines the end of the last lane.
            /// </summary>
            /// <param name="positions"></param>
            public void SetLaneDividerPositions(List<int> positions)
            {
                // Stores the caller's list object itself. AutoMatrixDetectionCore calls this only
                // when the list has entries. The list it passes starts with the left lane boundary
                // and ends with the right lane boundary.
                LaneDividerPositions = positions;
            }
        }

        /// <summary>
        /// Input bundle for AutoMatrixDetectionCore. The three flags choose which of label-top
        /// correction, lane detection and auto-matrix output run. SingleRepeat is the image used to
        /// re-initialise the processing, and Roi and Rotated control where label extraction
        /// searches and from which corner it starts.
        /// </summary>
        public class AutoMatrixDetectionArguments
        {
            /// <summary>
            /// Enables label top correction.
            /// </summary>
            public bool DoLabelTopCorrection { get; set; }

            /// <summary>
            /// Enables lane detection adjusting inspection lane areas.
            /// </summary>
            public bool DoLaneDetection { get; set; }

            /// <summary>
            /// Enables AutoMatrix and BarcodeZone processing.
            /// </summary>
            public bool DoAutoMatrix { get; set; }

            /// <summary>
            /// The current addressed single repeat image (the image containing only one dedicated repeat)
            /// </summary>
            public IExclusiveNativeBuffer SingleRepeat { get; set; }

            /// <summary>
            /// Specifies ROI within the OCR and barcode zones are masked out completely from being processed as zone data.
            /// </summary>
            public Rectangle Roi { get; set; }

            /// <summary>
            /// When true, label extraction seeds from the ROI's bottom-right pixel (Right - 1,
            /// Bottom - 1) instead of its top-left corner. This applies to both the contour-based
            /// and the flood-fill-based extraction.
            /// </summary>
            public bool Rotated { get; set; }

            /// <summary>
            /// Written to the crash diagnostic at the start of each detection run, so the text
            /// lists every flag together with the ROI and the repeat buffer.
            /// </summary>
            public override string ToString()
            {
                return $"DoLabelTopCorrect: {DoLabelTopCorrection}, DoLaneDetection: {DoLaneDetection}, DoAutoMatrix: {DoAutoMatrix}, Rotated: {Rotated}, Roi: {Roi}, SingleRepeat: {SingleRepeat}";
            }
        }

        /// <summary>
        /// Overlay colours that mark a user-drawn contour. When contour processing is on,
        /// ExtractLabels hands them to the drawn-contour task as the colours to look for in the
        /// zone map.
        /// </summary>
        private readonly List<System.Drawing.Color> drawnContourColorsFromOverlay;
        /// <summary>
        /// Gray values handed to the drawn-contour task together with
        /// drawnContourColorsFromOverlay. The list is static, so every instance shares it.
        /// </summary>
        private static readonly List<byte> drawnContourGrayValuesToSet = new List<byte> { 255, 0 };
        /// <summary>
        /// Sobel edge image of the current repeat, produced by PreProcessImages and thresholded
        /// into the contour buffer on each ExtractLabels call. InitializeBuffers rebuilds it over
        /// tsMemory storage with the current repeat height.
        /// </summary>
        private ByteImageBuffer edgeByteBuffer;
        /// <summary>
        /// Contains contour data for display zone and also for processing (e.g. extraction of labels)
        /// </summary>
        private ByteImageBuffer contourByteBuffer;

        /// <summary>
        /// Task to overlay resulting overlay the color map in drawing.
        /// </summary>
        private OverlayFromThreshold drawOverlayTask;

        /// <summary>
        /// Readonly and set to true, so TraceMethodName and TraceResult return at once and write
        /// nothing to the trace.
        /// </summary>
        private readonly bool tracingDisabled = true;

        /// <summary>
        /// Working width and height: the smaller of the zone pixel map and repeat image sizes, or 0
        /// when either is missing. They size every parallel task manager and the label image, and
        /// UpdateSingleRepeat compares them against a new repeat to decide whether the size
        /// changed.
        /// </summary>
        private int fullWidth;
        private int repeatHeight;

        /// <summary>
        /// Task to extract (detect) the labels that were drawn by the user. Output is set to 'extractedLabelsBitmapDataForRead'.
        /// </summary>
        private readonly BinaryGetSeparatedComponents32 contourBasedLabelExtractionTask = new BinaryGetSeparatedComponents32();
        /// <summary>
        /// Used instead of the contour-based extraction when ContourProcessing is off. It floods
        /// the repeat image itself from the ROI seed, using the auto-matrix threshold.
        /// </summary>
        private readonly FloodFillOptimized floodFillBasedLabelExtractionTask = new FloodFillOptimized();
        /// <summary>
        /// Magic wand flood fill. MagicWandProcessing configures it on each call, and it writes
        /// into magicWandByteBuffer.
        /// </summary>
        private readonly FloodFillWithHistory floodFillTask = new FloodFillWithHistory();
        /// <summary>
        /// Expands labels and fills holes after extraction. Its sizes are read from the auto-matrix
        /// settings on every ExtractLabels call.
        /// </summary>
        private readonly BinaryCombinedExpandOrShrinkAndFillingHolesTask postProcessingTask = new BinaryCombinedExpandOrShrinkAndFillingHolesTask();
        /// <summary>
        /// Finds the bounding box of pixels in the label image, ignoring the draw pen background
        /// colour. DetermineCurrentZoneBoundaries uses it.
        /// </summary>
        private readonly DetermineBoundariesFromGrayValue boundingBoxFromUserDrawnZonesTask = new DetermineBoundariesFromGrayValue { BackgroundColorsToIgnore = new[] { DrawPenCommand.BackgroundColor } };
        /// <summary>
        /// Pen colour lists for selecting zone pixels: mask only, matrix plus secondary, and all
        /// three zone types in matrix, secondary, mask order.
        /// </summary>
        private static readonly List<Color> zoneColorsMaskOnly = new List<Color> { DrawPenCommand.PenColorMask };
        private static readonly List<Color> zoneColorsMatrixAndSecondary = new List<Color> { DrawPenCommand.PenColorMatrix, DrawPenCommand.PenColorSecondary };
        private static readonly List<Color> zoneColorsPixelMap = new List<Color> { DrawPenCommand.PenColorMatrix, DrawPenCommand.PenColorSecondary, DrawPenCommand.PenColorMask };
        /// <summary>
        /// Binary label image written by ExtractLabels. FillOverlayBuffer also hands it to the
        /// overlay task as its result image.
        /// </summary>
        private ByteImageBuffer extractedLabelsByteBuffer;
        /// <summary>
        /// Magic wand result buffer; together with the post-processing and flood bounds buffers
        /// below, InitializeBuffers rebuilds it with the repeat height. This one is cleared to 255
        /// at that point.
        /// </summary>
        private ByteImageBuffer magicWandByteBuffer;
        private ByteImageBuffer magicWandPostProcessingByteBuffer;
        private ByteImageBuffer magicWandFloodBoundsByteBuffer;
        /// <summary>
        /// Colours contour buffer pixels onto screen images through a transparency-aware assign
        /// operator. It checks gray 0 and the overlay transparency value, and each colour list
        /// below has one entry per checked value.
        /// </summary>
        private readonly GrayToColor contourToScreen = new GrayToColor
        {
            AssignOperator = new AssignWithTransparencyUint(),
            GrayValuesToCheck = new List<byte> { 0, ZoneProcessingSettings.PixelMapOverlayTransparency }
        };
        /// <summary>
        /// Two identical entries per zone type, so both checked gray values render in the same zone
        /// colour.
        /// </summary>
        private readonly List<Color> contourToScreenColorsMatrix = new List<Color> { ZoneProcessingSettings.MatrixColor, ZoneProcessingSettings.MatrixColor };
        private readonly List<Color> contourToScreenColorsMask = new List<Color> { ZoneProcessingSettings.MaskColor, ZoneProcessingSettings.MaskColor };
        private readonly List<Color> contourToScreenColorsSecondary = new List<Color> { ZoneProcessingSettings.SecondaryZoneColor, ZoneProcessingSettings.SecondaryZoneColor };
        /// <summary>
        /// Same gray checks as contourToScreen, but aimed at the inspection zone buffer. Its assign
        /// operator and colours are chosen from the zone type each time
        /// AutoMatrixDataToInspectionZones runs.
        /// </summary>
        private readonly GrayToColor contourToInspectionZones = new GrayToColor
        {
            GrayValuesToCheck = new List<byte> { 0, ZoneProcessingSettings.PixelMapOverlayTransparency }
        };
        private readonly List<Color> contourToInspectionZoneColorsMatrix = new List<Color> { nqConst.BitMaskColorInspectionZoneMatrix, nqConst.BitMaskColorInspectionZoneMatrix };
        private readonly List<Color> contourToInspectionZoneColorsMask = new List<Color> { nqConst.BitMaskColorInspectionZoneMask, nqConst.BitMaskColorInspectionZoneMask };
        private readonly List<Color> contourToInspectionZoneColorsSecondary = new List<Color> { nqConst.BitMaskColorInspectionZoneSecondary, nqConst.BitMaskColorInspectionZoneSecondary };
        /// <summary>
        /// Overlay colours in mask, secondary, matrix order for normal editing, and three copies of
        /// the all-zones-selected colour for the selection view. FillOverlayBuffer picks one of the
        /// two sets on each call.
        /// </summary>
        private readonly Color[] overlayColors;
        private readonly Color[] overlayColorsAllZonesSelected;
        /// <summary>
        /// Lock used by UpdateSingleRepeat, ExtractLabels, FillOverlayBuffer and DrawMask. It keeps
        /// the repeat image and buffers from being replaced while one of the others reads or
        /// rewrites them.
        /// </summary>
        private readonly object guiImageAccessSyncObject = new object();
        /// <summary>
        /// Assign operators for the inspection zone buffer. The plain equals operator is used when
        /// the auto-matrix zone type is Mask, and the keep-blue variant is used for every other
        /// type.
        /// </summary>
        private readonly IAssignOperator<uint> contourToInspectionZonesAssignOperatorMask = new AssignEqualsUint();
        private readonly IAssignOperator<uint> contourToInspectionZonesAssignOperatorNoMask = new AssignEqualsUintKeepBlue();

        /// <summary>
        /// task to smooth the 'reference_init.bmp' image to filter the stripe piece noise. Writes to 'grayImageBuffer'.
        /// </summary>
        private ParallelTaskManager<KernelProcessing> parallelSmoothImage;

        /// <summary>
        /// Task to extract edges from gray image. Reads from 'grayImageBuffer' (when smoothing was activated) and writes to 'edgesByteBuffer'.
        /// </summary>
        private ParallelTaskManager<KernelProcessing> parallelFindEdges;
        /// <summary>
        /// Converts the colour repeat to gray using the maximum channel. This is the first step of
        /// PreProcessImages.
        /// </summary>
        private ParallelTaskManager<ColorToGrayConversion> parallelColorToGrayConversion;
        /// <summary>
        /// Writes 0 into the flood bounds buffer where the user zones carry the pen colour of the
        /// requested zone type. The colour is set per call in PrepareFloodBoundsBuffer.
        /// </summary>
        private ParallelTaskManager<ColorToGray> parallelUserDataToFloodBoundsBufferTasks;

        /// <summary>
        /// Task to create intensity based contour image of 'edges'. Reads from edgesByteBuffer' and writes to 'contourByteBuffer'.
        /// </summary>
        private ParallelTaskManager<Thresholding> parallelContourFromEdges;

        /// <summary>
        /// Task to copy the contour drawn by user from the overlay image into the 'mask' channel of a 'contourBitmap'.
        /// </summary>
        private ParallelTaskManager<ColorToGray> parallelContourDrawnByUser;

        /// <summary>
        /// Task to invert extracted labels to present (basically) the inverted overlay area on the GUI with the contour.
        /// </summary>
        private ParallelTaskManager<BinaryInvert> parallelInvert;

        /// <summary>
        /// Task to detect the contours of the labels.
        /// </summary>
        private BinaryContour contourOfLabelsTask;

        /// <summary>
        /// Task to set the 'inverted' label contours to transparent in the contour to make the contour lines only visible.
        /// </summary>
        private ParallelTaskManager<GrayToGray> parallelGrayToGray;

        /// <summary>
        /// 32-bit label image of repeat size. ExtractLabels, FillSelectionBuffer and
        /// DetermineCurrentZoneBoundaries write or read it, and FillOverlayBuffer uses it as the
        /// pixel map when all zones are selected.
        /// </summary>
        private Image cclLabelImage32bpp;
        /// <summary>
        /// These tasks fill lane rectangles with a gray value in the contour buffer, or with a
        /// colour in display images. They cover the areas outside the lanes and any disabled lanes.
        /// </summary>
        private ParallelTaskManager<RectanglesToGray> parallelRectanglesToGray;
        private RectanglesToColor rectanglesToColorTask;
        /// <summary>
        /// Recolours user zones to the matrix pen colour inside the label image for the all-zones
        /// selection. FillSelectionBuffer switches which colours it checks.
        /// </summary>
        private ParallelTaskManager<ColorToColor> parallelUserDrawnZonesToAllZonesSelected;
        /// <summary>
        /// These three managers are static, so all instances share them. Each InitTasks call
        /// replaces them with managers sized for that instance: the subsampled inspection buffer
        /// for the first two, the full zone map for the third.
        /// </summary>
        private static ParallelTaskManager<ColorToColor> paralleCopyMatrixAndSecondaryZonesToInspectionBuffer;
        private static ParallelTaskManager<ColorToColor> paralleClearMaskInInspectionBuffer;
        private static ParallelTaskManager<ColorReplace> parallelClearMatrixAndSecondaryInZoneMap;
        /// <summary>
        /// Three matrix entries, so every checked zone colour maps to the matrix pen colour
        /// whatever its index in the checked list.
        /// </summary>
        private static readonly List<Color> zoneColorsMatrix3 = new List<Color> { DrawPenCommand.PenColorMatrix, DrawPenCommand.PenColorMatrix, DrawPenCommand.PenColorMatrix };
        /// <summary>
        /// Inspection buffer colours paired in order with zoneColorsMatrixAndSecondary and
        /// zoneColorsMaskOnly.
        /// </summary>
        private static readonly List<Color> zoneColorsMatrixAndSecondaryInspectionZoneBuffer = new List<Color> { nqConst.BitMaskColorInspectionZoneMatrix, nqConst.BitMaskColorInspectionZoneSecondary };
        private static readonly List<Color> zoneColorsMaskOnlyInspectionZoneBuffer = new List<Color> { nqConst.BitMaskColorInspectionZoneMask };
        private static string DebugImagePath
        {
            get
            {
                // Creates the folder when it does not exist, on every access, so the saver has a
                // target even if the folder was removed meanwhile.
                string debugImagePath = Path.Combine(Directories.PathDebug, "ZoneProcessingImages");
                if (!Directory.Exists(debugImagePath))
                {
                    Directory.CreateDirectory(debugImagePath);
                }
                return debugImagePath;
            }
        }

        /// <summary>
        /// Gets the debug path and the debug switch at construction. Every debug image saved by
        /// this class goes through it.
        /// </summary>
        readonly DebugImageSaver m_debugImageSaver;

        /// <summary>
        /// Initializes a new instance of the <see cref="nqZoneProcessing"/> class.
        /// </summary>
        /// <param name="drawnContourColorsFromOverlay">
        /// The GUI colors that are used to set the contour that was drawn by the user.
        /// 
        /// Use multicolor overlay to detect the contour from the overlay, i.e. &lt;255,0,255&gt;.
        /// Here a green line and a magenta line is used to draw contours.
        /// 
        /// Use a single contour overlay to detect the contour from the overlay, i.e. new List&lt;Color&gt; { Color.White }.
        /// Default shall be the mask color, i.e. new List&lt;Color&gt; { ZoneProcessingSettings.CurrentSetting.MaskColor }.
        /// </param>
        /// <param name="overlayMaskColor"></param>
        public nqZoneProcessing(List<System.Drawing.Color> drawnContourColorsFromOverlay, System.Drawing.Color overlayMaskColor)
        {
            // DoSaveDebugImages is a property, so its value at this moment is what the saver
            // receives. Later changes to the setting do not reach this saver through this
            // argument.
            m_debugImageSaver = new DebugImageSaver(DebugImagePath, DoSaveDebugImages);
            // Routes debug images written by any ImageTask to this instance. The hook is static,
            // so the most recently constructed instance receives all of them.
            ImageTask.WriteDebugImageAction = OnWriteDebugImage;
            this.drawnContourColorsFromOverlay = drawnContourColorsFromOverlay;
            // Same order as the overlay colour sets used in FillOverlayBuffer: mask, secondary,
            // matrix.
            overlayColors = new[] { ZoneProcessingSettings.MaskColor, ZoneProcessingSettings.SecondaryZoneColor, ZoneProcessingSettings.MatrixColor };
            overlayColorsAllZonesSelected = new[] { ZoneProcessingSettings.AllZonesSelectedColor, ZoneProcessingSettings.AllZonesSelectedColor, ZoneProcessingSettings.AllZonesSelectedColor };
        }

        /// <summary>
        /// This getter and the ones below look the setting or service up in the registry on every
        /// access, so a replaced object is seen at once. The as-casts yield null when the
        /// registered object has another type.
        /// </summary>
        private static IInspectionSettings InspectionSettings
        {
            get { return ServiceExtensions.Settings[SettingsType.Inspection] as IInspectionSettings; }
        }

        /// <summary>
        /// True while a zone processing stands in the production data and the fine inspection it
        /// serves is used (as the defect queue's TeachingEnabled reads it).
        /// </summary>
        public static bool Enabled => tsProductionData.Instance?.ZoneProcessing != null && InspectionSettings.UseFineInspection;

        private static IBarcodeZoneSettings BarcodeZoneSettings
        {
            get { return ServiceExtensions.Settings[SettingsType.BarcodeZone] as IBarcodeZoneSettings; }
        }

        private static INumberRecognitionZoneSettings NumberRecognitionZoneSettings
        {
            get { return ServiceExtensions.Settings[SettingsType.NumberRecognitionZone] as INumberRecognitionZoneSettings; }
        }

        private static IImageAcquisitionSettings ImageAcquisitionSettings
        {
            get { return ServiceExtensions.Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings; }
        }

        private static ZoneProcessingSettings ZoneProcessingSettings
        {
            get { return ServiceExtensions.Settings[SettingsType.ZoneProcessing] as ZoneProcessingSettings; }
        }

        private static AutoMatrixDetectionSettings AutoMatrixDetectionSettings
        {
            get { return ServiceExtensions.Settings[SettingsType.AutoMatrixDetection] as AutoMatrixDetectionSettings; }
        }

        private static AutoMatrixMagicWandToolSettings AutoMatrixMagicWandToolSettings
        {
            get { return ServiceExtensions.Settings[SettingsType.AutoMatrixMagicWandTool] as AutoMatrixMagicWandToolSettings; }
        }

        private static StripeCameraSettings StripeCameraSettings
        {
            get { return ServiceExtensions.Settings[SettingsType.StripeCamera] as StripeCameraSettings; }
        }

        private static ZoneMapService ZoneMapService
        {
            get { return ServiceExtensions.Services[ServiceType.ZoneMap] as ZoneMapService; }
        }

        private static IReferenceImageProvider ReferenceImageService
        {
            get { return ServiceExtensions.Services[ServiceType.ReferenceImage] as IReferenceImageProvider; }
        }

        private static ILaneService LaneService
        {
            get { return ServiceExtensions.Services[ServiceType.Lane] as ILaneService; }
        }

        /// <summary>
        /// Trims a rectangle so that, once moved by shift, it still lies inside imageSize. Each
        /// side is pulled in by the amount it would cross the image edge. Example: left 10, right
        /// 60, shift X -20 and width 100 give shiftedLeft -10, so newLeft is 20; the right side
        /// stays at 60, and the moved result spans 0 to 40. With shift X +50 instead, shiftedRight
        /// is 10 and newRight is 50, so the moved span is 60 to 100.
        /// </summary>
        public static Rectangle ValidRoiForShift(Rectangle rectangle, Point shift, Size imageSize)
        {
            // Make left shifted right/bottom coordinate be the new left/top (= rectangle.Left + shiftX)
            // Make left value the invalid right/bottom coordinate (= Max(rectangle.Left, -shiftX))
            // Right/bottom coordinate is the left/top value (rectangle.Left + shiftX)

            // If any of the rectangle (left/right) sides are invalid (lie completely outside) they would be negative
            // Set new left/top value to left/top value (0)
            var shiftedLeft = rectangle.Left + shift.X;
            int newLeft = shiftedLeft >= 0 ? rectangle.Left : rectangle.Left - shiftedLeft;
            var shiftedTop = rectangle.Top + shift.Y;
            int newTop = shiftedTop >= 0 ? rectangle.Top : rectangle.Top - shiftedTop;

            // Positive values are the overshoot past the right and bottom image edges; zero or
            // less means that side already fits.
            var shiftedRight = rectangle.Right + shift.X - imageSize.Width;
            int newRight = shiftedRight <= 0 ? rectangle.Right : rectangle.Right - shiftedRight;
            var shiftedBottom = rectangle.Bottom + shift.Y - imageSize.Height;
            int newBottom = shiftedBottom <= 0 ? rectangle.Bottom : rectangle.Bottom - shiftedBottom;

            var newRect = Rectangle.FromLTRB(newLeft, newTop, newRight, newBottom);
            // A shift larger than the rectangle collapses it. For example, left 10, right 60 and
            // shift X -70 give newLeft 70 and a negative width, so Empty is returned.
            if (newRect.Width >= 1 && newRect.Height >= 1)
                return newRect;

            return Rectangle.Empty;
        }

        /// <summary>
        /// Save debug image to file system.
        /// </summary>
        /// <param name="name">Name to be used for writing to the file system.</param>
        /// <param name="imageBuffer"></param>
        /// <param name="stride"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void OnWriteDebugImage(string name, IntPtr imageBuffer, int stride, int width, int height)
        {
            // Compares the row padding with the 32bpp pixel size. Stride 1024 with width 1024
            // gives 0, so the flag is true; stride 4096 with width 1024 gives 3072, so it is
            // false. The flag goes to the Image constructor unchanged.
            bool useStride = (stride - width) < ImageConst.PixelSize32bbpArgb;
            using (var image = new Image(imageBuffer, width, height, useStride, name))
            {
                m_debugImageSaver.SaveFromImage(image, name + ".bmp");
            }
        }

        /// <summary>
        /// Set by DetermineCurrentZoneBoundaries and read by GetRoiForMovingAllZones. It stays
        /// Rectangle.Empty until the first boundary determination.
        /// </summary>
        public Rectangle BoundingBoxOfAllZones { get; set; }

        /// <summary>
        /// Replaced under the GUI lock in UpdateSingleRepeat, which disposes the previous image. It
        /// is null before the first call.
        /// </summary>
        public Image SingleRepeatImage { get; private set; }

        /// <summary>
        /// The threshold is stored in the auto-matrix settings. Setting it also pushes a new
        /// threshold pair into the edge-threshold tasks, which exist only after InitTasks has run
        /// once.
        /// </summary>
        public byte AutoMatrixThreshold
        {
            get { return AutoMatrixDetectionSettings.ThresholdAsGrayValue; }
            set
            {
                AutoMatrixDetectionSettings.ThresholdAsGrayValue = value;
                if (parallelContourFromEdges != null)
                    parallelContourFromEdges.Tasks.ForEach(x => x.Thresholds = AutoMatrixColorThreshold);
            }
        }

        /// <summary>The automatic matrix detection is switched on in its settings.</summary>
        public static bool AutoMatrixDetectionEnabled => AutoMatrixDetectionSettings.Enabled;

        /// <summary>
        /// Stored in the magic wand settings and read again on each MagicWandProcessing call, so no
        /// task needs updating here.
        /// </summary>
        public static byte MagicWandThreshold
        {
            get { return AutoMatrixMagicWandToolSettings.ThresholdAsGrayValue; }
            set { AutoMatrixMagicWandToolSettings.ThresholdAsGrayValue = value; }
        }

        /// <summary>
        /// Builds a threshold pair from the auto-matrix gray value up to 255. A setting of 40, for
        /// example, gives (40, 255).
        /// </summary>
        private ColorThresholds AutoMatrixColorThreshold { get { return new ColorThresholds(AutoMatrixThreshold, Byte.MaxValue); } }

        /// <summary>
        /// Only the Mask zone type uses the plain equals operator. Secondary, Matrix and any other
        /// type fall through to the keep-blue operator.
        /// </summary>
        private IAssignOperator<uint> CurrentContourToInspectionZoneAssignOperator
        {
            get
            {
                switch (AutoMatrixDetectionSettings.ZoneType)
                {
                    case ZoneType.Mask:
                        return this.contourToInspectionZonesAssignOperatorMask;
                }

                return this.contourToInspectionZonesAssignOperatorNoMask;
            }
        }

        /// <summary>
        /// Maps the auto-matrix zone type to inspection buffer colours. Mask and Secondary have
        /// their own pairs, and every other type falls back to the matrix pair.
        /// </summary>
        private List<Color> CurrentContourToInspectionZoneColorsToSet
        {
            get
            {
                switch (AutoMatrixDetectionSettings.ZoneType)
                {
                    case ZoneType.Mask:
                        return this.contourToInspectionZoneColorsMask;

                    case ZoneType.Secondary:
                        return this.contourToInspectionZoneColorsSecondary;
                }

                return this.contourToInspectionZoneColorsMatrix;
            }
        }

        /// <summary>
        /// Determines ROI for moving all zones indicated via their bounding box within the image size.
        /// The shift property is used to determine ROI.
        /// </summary>
        /// <param name="shift"></param>
        /// <returns>ROI</returns>
        public Rectangle GetRoiForMovingAllZones(Point shift)
        {
            // Needs UpdateSingleRepeat to have run, because SingleRepeatImage is null before that.
            var imageSize = this.SingleRepeatImage.Size;
            return ValidRoiForShift(BoundingBoxOfAllZones, shift, imageSize);
        }

        /// <summary>
        /// Runs one detection pass and returns null when re-initialisation is refused because fine
        /// inspection is off or args is null. Label extraction runs first, the label-top and lane
        /// searches then read the contour buffer it leaves, and disabled lanes are cleared
        /// afterwards. The contour and label buffers are wiped again unless DoAutoMatrix is set, so
        /// only auto-matrix runs leave contour data for drawing and inspection.
        /// </summary>
        public AutoMatrixDetectionResult AutoMatrixDetectionCore(AutoMatrixDetectionArguments args)
        {
            if (!this.ReInitialize(args))
                return null;

            // Clears the contour buffer to 255 and the label buffer before extraction, so nothing
            // from an earlier repeat survives into this pass.
            this.ResetAutoMatrixData();

            var detectionResult = new AutoMatrixDetectionResult();

            if (!InspectionSettings.UseFineInspection)
                return detectionResult;            

            CrashDiagnostic.Add("AutoMatrix", $"Arguments: {args}");

            // When either search is requested, ExtractLabels must not clear disabled lanes yet,
            // because the searches need the contour as extracted. The clearing follows near the
            // end of this method instead.
            Boolean extractLabelsSuppressClearingOfDisabledLanesFromContourBuffer = args.DoLabelTopCorrection || args.DoLaneDetection;
            this.ExtractLabels(args.Roi, args.Rotated, extractLabelsSuppressClearingOfDisabledLanesFromContourBuffer);

            // Neither search was requested, so ExtractLabels has already cleared the disabled
            // lanes. The result only reports whether auto-matrix data was asked for.
            if (!extractLabelsSuppressClearingOfDisabledLanesFromContourBuffer)
            {
                detectionResult.HasAutoMatrix = args.DoAutoMatrix;
                return detectionResult;
            }

            int labelTop;
            List<int> laneDividerPositions;
            // The gap search also runs when only lane detection is wanted, because one detector
            // pass yields both the horizontal and the vertical matches.
            var isLabelGapFound = this.FindLabelGaps(out labelTop, out laneDividerPositions, args.Roi);

            if (args.DoLabelTopCorrection)
            {
                if (DoSaveDebugImages)
                {
                    using (var clone = this.SingleRepeatImage.Clone("clone"))
                    {
                        // labelTop is -1 when no gap was found, and Abs turns that into row 1.
                        // Max(0, ...) keeps the 5-row cyan band from starting above the image.
                        var indicatorY = Math.Abs(labelTop);
                        clone.FillRectangle(Brushes.Cyan, new Rectangle(0, Math.Max(0, indicatorY - 2), this.SingleRepeatImage.Width, 5));
                        clone.FillRectangle(Brushes.Black, new Rectangle(0, Math.Max(0, indicatorY), this.SingleRepeatImage.Width, 1));
                        this.m_debugImageSaver.SaveFromImage(clone, "LabelTopIndicator.bmp");
                    }
                }

                // On failure the position is reported as 0, not as the -1 returned by the search.
                detectionResult.LabelTopCorrectionSucceeded = isLabelGapFound;

                if (isLabelGapFound)
                {
                    detectionResult.LabelTopPosition = labelTop;
                }
                else
                {
                    detectionResult.LabelTopPosition = 0;
                }
            }

            if (args.DoLaneDetection)
            {
                var isLaneDetectionSucceeded = laneDividerPositions.Count > 0;
                detectionResult.LaneDetectionSucceeded = isLaneDetectionSucceeded;

                if (isLaneDetectionSucceeded)
                {
                    // The result holds the list object built by the search. Its entries are the
                    // left lane boundary, the centre of each accepted vertical gap, and the right
                    // lane boundary.
                    detectionResult.SetLaneDividerPositions(laneDividerPositions);
                }
            }

            // This is the clearing deferred from ExtractLabels: the outer and disabled lane areas
            // of the contour buffer are set to 255 now that both searches are done.
            this.ClearDisabledLanesFromContourBuffer(args.Roi);

            if (!args.DoAutoMatrix)
            {
                // Without auto-matrix output both buffers are wiped, so drawing and the
                // inspection-zone transfer find no contour data from this run.
                this.ResetAutoMatrixData();
            }
            else
            {
                detectionResult.HasAutoMatrix = true;
            }

            return detectionResult;
        }

        /// <summary>
        /// Re-initialize the zone processing.
        /// </summary>
        /// <param name="args">AutoMatrixDetectionArguments needed to re-initialize the zone processiing for auto matrix detection and lane disabling.</param>
        public bool ReInitialize(AutoMatrixDetectionArguments args = null)
        {
            // Refuses when fine inspection is off or no arguments are given.
            // AutoMatrixDetectionCore turns false into a null result.
            if (!InspectionSettings.UseFineInspection || args == null)
                return false;

            var singleRepeat = args.SingleRepeat;            
            this.UpdateSingleRepeat(singleRepeat);
            return true;
        }

        public void UpdateSingleRepeat(IExclusiveNativeBuffer img)
        {
            // The whole swap runs under the GUI lock, so a concurrent draw does not see a disposed
            // image or buffers sized for another repeat.
            lock (this.guiImageAccessSyncObject)
            {
                // The first call has no previous image and treats the size as changed, which
                // forces the label image to be created and the zone map to be verified.
                var sizeHasChanged = true;
                var singleRepeat = new Image(img, true);
                if (this.SingleRepeatImage != null)
                {
                    //create re-initialize condition with the reference image too: reinit when total image info changes (56.2.1.13.15 fix for zone processing zoom issue)
                    sizeHasChanged = this.fullWidth != singleRepeat.Width || this.repeatHeight != ((IReferenceImageService)ReferenceImageService).ReferenceImageInfo.RowsInUse;
                    
                    // Disposed after the comparison. fullWidth and repeatHeight still describe the
                    // old repeat until SetImageDimensions runs below.
                    this.SingleRepeatImage.Dispose();
                }

                this.SingleRepeatImage = singleRepeat;
                // The order matters. Dimensions feed the buffer sizes, the buffers must exist
                // before InitTasks reads edgeByteBuffer.Width, and PreProcessImages needs both
                // tasks and buffers to build the edge image.
                this.SetImageDimensions();
                this.InitializeBuffers(sizeHasChanged);
                this.InitTasks();
                this.PreProcessImages();
            }
        }

        public void SetImageDimensions()
        {
            var zoneBufferTemp = ZoneMapService.ZonePixelMap;
            var referenceBufferTemp = this.SingleRepeatImage;

            // With no zone map or no repeat image both dimensions become 0, and the zone map's
            // RowsInUse is left unchanged.
            if (zoneBufferTemp == null || referenceBufferTemp == null)
            {
                this.fullWidth = 0;
                this.repeatHeight = 0;
                return;
            }

            // The working size is the overlap of both images. A zone map of 2048 × 900 and a
            // repeat of 2000 × 950, for example, give 2000 × 900, and the zone map is then limited
            // to 900 rows in use.
            this.fullWidth = Math.Min(zoneBufferTemp.Width, referenceBufferTemp.Width);
            this.repeatHeight = Math.Min(zoneBufferTemp.Height, referenceBufferTemp.Height);

            zoneBufferTemp.RowsInUse = this.repeatHeight;
        }

        /// <summary>
        /// Discards the zone pixel map when its rows in use no longer match the reference height. A
        /// reference height of 0 leaves the map untouched. The dimensions are then recomputed from
        /// the map and the repeat image.
        /// </summary>
        private void VerifyZoneBuffer()
        {
            if (!InspectionSettings.UseFineInspection)
                return;

            // Match zone buffer with current repeat
            var zoneBufferTemp = ZoneMapService.ZonePixelMap;
            var height = ((IReferenceImageService)ReferenceImageService).ReferenceImageInfo.RowsInUse;
            //On change dil index or on start program reference image is not preset , so clear memory contents.
            if (zoneBufferTemp.RowsInUse != height && height != 0)
                this.ClearPixelMapMemoryData();

            this.SetImageDimensions();
           
            m_debugImageSaver.SaveFromBuffer(zoneBufferTemp, "ZonePixelMapFromFile.zoneBuffer_init.bmp");
        }

        /// <summary>
        /// Resets the zone pixel map through the service and sets the label and edge images to 255.
        /// SetImageDimensions runs first so that the map's RowsInUse matches the current repeat
        /// before it is cleared.
        /// </summary>
        public void ClearPixelMapMemoryData()
        {
            this.SetImageDimensions();
            ZoneMapService.ClearZonePixelMap();
            this.cclLabelImage32bpp?.Clear(255); // ClearMemory
            this.edgeByteBuffer?.Clear(255); // ClearMemory
        }

        /// <summary>
        /// Only the label image is set to 255; the contour, edge and zone map data stay as they
        /// are.
        /// </summary>
        public void ClearLabelBitmap()
        {
            this.cclLabelImage32bpp?.Clear(255); // ClearMemory
        }

        /// <summary>
        /// Turns the matrix and secondary pixels of the zone map white within its rows in use,
        /// leaving mask pixels. Nothing happens before the first InitTasks has created the static
        /// task manager.
        /// </summary>
        public void ClearMatrixAndSecondaryFromZoneMap()
        {
            var zoneBuffer = ZoneMapService.ZonePixelMap;
            if (zoneBuffer != null && parallelClearMatrixAndSecondaryInZoneMap != null)
            {
                parallelClearMatrixAndSecondaryInZoneMap.Process(zoneBuffer.MemoryPtr, IntPtr.Zero, zoneBuffer.Stride, zoneBuffer.Width, zoneBuffer.RowsInUse);
            }
        }

        #region Gap detection

        /// <summary>
        /// Runs the continuous line detector on the contour buffer inside roi, then derives the
        /// label top and the lane dividers from its matches. Returns true when a label top row of 0
        /// or greater was found.
        /// </summary>
        private bool FindLabelGaps(out int labelTop, out List<int> laneDividerPositions, Rectangle roi)
        {
            var continuousLineDetector = new BinaryContinuousLineDetector
            {
                Roi = roi,
                MinimumQualityPercentage = AutoMatrixDetectionSettings.ContinuousLineQualityPercentage
            };

            m_debugImageSaver.SaveFromBuffer(this.contourByteBuffer.Buffer, "FindLabelGaps.Contour.bmp", true);
            this.TraceResult(continuousLineDetector.Run(this.contourByteBuffer.MemoryPtr, IntPtr.Zero, this.contourByteBuffer.Stride, this.contourByteBuffer.Width, this.contourByteBuffer.Height));

            labelTop = GetNewLabelTopAndLaneDividerPositions(continuousLineDetector, this.contourByteBuffer, out laneDividerPositions);

            if (labelTop > -1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each match carries FinalPosition, the last row or column of a run, and
        /// NumberOfConsecutiveMatches, the run's length. Horizontal matches give the label top and
        /// vertical matches give the lane dividers. A run touching row 0 and one ending on the last
        /// row are handled as one gap that wraps around the repeat.
        /// </summary>
        private static int GetNewLabelTopAndLaneDividerPositions(BinaryContinuousLineDetector continuousLineDetector, ByteImageBuffer byteBuffer, out List<int> laneDividerPositions)
        {
            if (continuousLineDetector == null)
                throw new ArgumentNullException("continuousLineDetector");

            if (byteBuffer == null)
                throw new ArgumentNullException("byteBuffer");
            
             // -1 means no label top, and it is what FindLabelGaps tests.
             var newLabelTop = -1;
            if (continuousLineDetector.HasHorizontalMatches)
            {
                var matches = continuousLineDetector.HorizontalMatches;
                var lastRowInBuffer = byteBuffer.Height - 1;

                // Remove contour lines with special position, i.e. at image boundary
                matches.Where(x => x.FinalPosition < 4 || x.FinalPosition - x.NumberOfConsecutiveMatches > (byteBuffer.Height - 5)).ToList().ForEach(x => matches.Remove(x));

                // Find LabelTop if top and bottom sector are completely outside the covered area
                var topGap = matches.FirstOrDefault(x => x.FinalPosition == (x.NumberOfConsecutiveMatches - 1));
                if (topGap != null)
                {
                    var bottomGap = matches.FirstOrDefault(x => x.FinalPosition == lastRowInBuffer);
                    if (bottomGap != null)
                    {
                        // The top and bottom runs together form one gap, and its half length
                        // decides where the middle lies.
                        var totalGapHeight = topGap.NumberOfConsecutiveMatches + bottomGap.NumberOfConsecutiveMatches;
                        var halfTotalGapHeight = totalGapHeight / 2;
                        matches.Remove(topGap);
                        matches.Remove(bottomGap);
                        // If any remaining run is longer than the wrapped pair, no label top is
                        // set here and the fallback below applies.
                        var middlemostGap = matches.FirstOrDefault(x => x.NumberOfConsecutiveMatches > totalGapHeight);
                        if (middlemostGap == null)
                        {
                            // Top part longer: the middle lies in the top rows. Example: top 30
                            // rows, bottom 10 rows, last row 499 gives total 40 and half 20; the
                            // formula gives 499 - 10 - 499 + 20 = 10.
                            if (topGap.NumberOfConsecutiveMatches > bottomGap.NumberOfConsecutiveMatches)
                            {
                                newLabelTop = Math.Max(0, bottomGap.FinalPosition - bottomGap.NumberOfConsecutiveMatches - lastRowInBuffer + halfTotalGapHeight);
                            }
                            else
                            {
                                // Bottom part longer or equal: the middle lies in the bottom rows.
                                // Example: top 10 rows (FinalPosition 9), bottom 30 rows, last row
                                // 499 gives half 20 and 499 + 9 - 20 = 488.
                                newLabelTop = Math.Min(lastRowInBuffer, lastRowInBuffer + topGap.FinalPosition - halfTotalGapHeight);
                            }
                        }
                    }
                }

                // Fallback: the centre of the longest run in the detector's list. For example, a
                // run ending on row 300 with 40 rows gives label top 280.
                if (newLabelTop == -1 && matches.Count > 0)
                {
                    // Fall back to largest gap as we could not find top and bottom
                    var greatestGapHeight = continuousLineDetector.HorizontalMatches.Max(x => x.NumberOfConsecutiveMatches);
                    var greatestGap = continuousLineDetector.HorizontalMatches.First(x => x.NumberOfConsecutiveMatches == greatestGapHeight);
                    var halfGreatestGapHeight = greatestGapHeight / 2;
                    newLabelTop = Math.Max(0, greatestGap.FinalPosition - halfGreatestGapHeight);
                }
            }

            // Find Lane Divider
            laneDividerPositions = new List<Int32>();

            var verticalMatches = continuousLineDetector.VerticalMatches;
            Match previousMatch = null;
            Match currentMatch = null;
            var lanes = LaneService.GetInspectionLanes();
            var minLabelWidth = AutoMatrixDetectionSettings.MinimumLabelWidthInPixel;
            var leftIncludeLaneBoundary = LaneServiceExtensions.GetLeftLaneBoundary(lanes);
            var rightIncludeLaneBoundary = LaneServiceExtensions.GetRightLaneBoundary(lanes);
            
            laneDividerPositions.Add(leftIncludeLaneBoundary);
            for (var i = 0; i < verticalMatches.Count; i++)
            {
                var match = verticalMatches[i];
                var x = match.FinalPosition;
                // Matches closer than the minimum label width to either lane boundary, or outside
                // the detector's first and last non-continuous columns, are ignored. The break
                // stops the scan at the first match beyond the right limit, so later matches are
                // not examined.
                if (x < leftIncludeLaneBoundary + minLabelWidth || x < continuousLineDetector.FirstNonContinousVertical) continue;
                if (x > rightIncludeLaneBoundary - minLabelWidth || x > continuousLineDetector.LastNonContinousVertical) break;

                // The divider goes into the middle of the run. A run ending at column 410 that is
                // 10 columns long, for example, gives 405.
                var mid = match.NumberOfConsecutiveMatches / 2;
                if (previousMatch == null)
                {
                    laneDividerPositions.Add(x - mid);
                    currentMatch = match;
                }
                else
                {
                    var previousX = previousMatch.FinalPosition;
                    // A new divider is accepted only at least the minimum label width after the
                    // previous kept match.
                    if (x - previousX >= minLabelWidth)
                    {
                        laneDividerPositions.Add(x - mid);
                        currentMatch = match;
                    }
                    else
                    {
                        // A rejected match is replaced by the last accepted one, so the next
                        // spacing test still measures from it. Example: minimum 100, accepted at
                        // 400, 450 rejected, 520 accepted because 520 - 400 is 120.
                        match = currentMatch;
                    }
                }

                previousMatch = match;
            }
            laneDividerPositions.Add(rightIncludeLaneBoundary);          

            return newLabelTop;
        }

        #endregion
        #region Detection of outer boundaries

        /// <summary>
        /// Turns the pre-computed edge image into zone data. It thresholds edges into the contour
        /// buffer, turns enclosed areas into labels, redraws the contour from those labels, marks
        /// label-free pixels with the overlay transparency value, then expands labels and fills
        /// holes. Everything runs under the GUI lock because it rewrites the buffers that drawing
        /// reads. UpdateSingleRepeat must have run first, since the tasks and buffers used here are
        /// built there.
        /// </summary>
        public void ExtractLabels(Rectangle roi, bool rotated, bool suppressClearingOfDisabledLanesFromContourBuffer = false)
        {
            this.TraceMethodName(MethodInfo.GetCurrentMethod().Name);

            // * Find edges
            this.parallelContourFromEdges.Tasks.ForEach(x => x.Roi = roi);

            lock (this.guiImageAccessSyncObject)
            {
                this.TraceResult(this.parallelContourFromEdges.Process(this.edgeByteBuffer.MemoryPtr, this.contourByteBuffer.MemoryPtr, this.edgeByteBuffer.Stride, this.edgeByteBuffer.Width, this.edgeByteBuffer.Height));
                m_debugImageSaver.SaveFromBuffer(this.contourByteBuffer.Buffer, "ExtractLabels.ContourFromEdges.bmp", true);

                // * Extract labels, i.e. fill items with a contour into a closed item
                // * Invert labels to get overlay bitmap
                var zoneBitmapTemp = new Image(ZoneMapService.ZonePixelMap.ToBitmap(false), "temp");
                m_debugImageSaver.SaveFromImage(zoneBitmapTemp, "ExtractLabels.userDrawnZonesImage.bmp");
                // Cleared so labels from a previous run do not remain in the buffer both branches
                // write to.
                this.extractedLabelsByteBuffer.Clear();

                // Contour processing adds the user's drawn contour to the thresholded edges and
                // extracts labels with the component task. Otherwise the labels come from flooding
                // the repeat image with the auto-matrix threshold.
                if (AutoMatrixDetectionSettings.ContourProcessing)
                {
                    var zoneBitmapData = zoneBitmapTemp.Lock();
                    var cclLabelImage32bppBitmapData = this.cclLabelImage32bpp.Lock();
                    // The label image is zero-filled before the component task is given it as the
                    // place to write its label data.
                    ImageTask.FillImageData(cclLabelImage32bppBitmapData.Scan0, 0, cclLabelImage32bppBitmapData.Stride * cclLabelImage32bppBitmapData.Height);

                    // Pixels of the drawn contour colours are written into the same contour buffer
                    // that holds the thresholded edges, so the component search sees both.
                    this.TraceResult(this.parallelContourDrawnByUser.Process(zoneBitmapData.Scan0, this.contourByteBuffer.MemoryPtr, zoneBitmapData.Stride, zoneBitmapData.Width, zoneBitmapData.Height));
                    m_debugImageSaver.SaveFromBuffer(this.contourByteBuffer.Buffer, "ExtractLabels.ContourDrawnByUser.bmp", true);

                    this.contourBasedLabelExtractionTask.LabelImage32bpp = cclLabelImage32bppBitmapData.Scan0;
                    this.contourBasedLabelExtractionTask.Roi = roi;
                    // The seed corner follows Rotated. Roi (100, 0, 800, 600), for example, gives
                    // (899, 599) when rotated and (100, 0) otherwise.
                    this.contourBasedLabelExtractionTask.Seed = rotated ? new Point(roi.Right - 1, roi.Bottom - 1) : roi.Location;
                    this.TraceResult(this.contourBasedLabelExtractionTask.Run(this.contourByteBuffer.MemoryPtr, this.extractedLabelsByteBuffer.MemoryPtr, this.contourByteBuffer.Stride, this.contourByteBuffer.Width, this.contourByteBuffer.Height));

                    // Unlocked in reverse order of locking, after the task using the raw pointers
                    // has finished.
                    this.cclLabelImage32bpp.Unlock(cclLabelImage32bppBitmapData);
                    zoneBitmapTemp.Unlock(zoneBitmapData);

                    m_debugImageSaver.SaveFromBuffer(this.extractedLabelsByteBuffer.Buffer, "ExtractLabels.BeforeInversion.bmp", true);
                    // Inverted in place with no target pointer, so afterwards the label buffer
                    // holds the inverse of what the component task produced.
                    this.TraceResult(this.parallelInvert.Process(this.extractedLabelsByteBuffer.MemoryPtr, IntPtr.Zero, this.extractedLabelsByteBuffer.Stride, this.extractedLabelsByteBuffer.Width, this.extractedLabelsByteBuffer.Height));
                }
                else
                {
                    this.floodFillBasedLabelExtractionTask.Roi = roi;
                    this.floodFillBasedLabelExtractionTask.Seed = rotated ? new Point(roi.Right - 1, roi.Bottom - 1) : roi.Location;
                    // Uses the same gray threshold as the edge thresholding above.
                    this.floodFillBasedLabelExtractionTask.Threshold = AutoMatrixDetectionSettings.ThresholdAsGrayValue;

                    var singleRepeatBitmapImageData = this.SingleRepeatImage.Lock();
                    this.TraceResult(this.floodFillBasedLabelExtractionTask.Run(singleRepeatBitmapImageData.Scan0, this.extractedLabelsByteBuffer.MemoryPtr, singleRepeatBitmapImageData.Stride, singleRepeatBitmapImageData.Width, singleRepeatBitmapImageData.Height));
                    this.SingleRepeatImage.Unlock(singleRepeatBitmapImageData);
                }

                m_debugImageSaver.SaveFromBuffer(this.extractedLabelsByteBuffer.Buffer, "ExtractLabels.ExtractedLabels.bmp", true);

                // * Create contour image from labels
                this.TraceResult(this.contourOfLabelsTask.Run(this.extractedLabelsByteBuffer.MemoryPtr, this.contourByteBuffer.MemoryPtr, this.extractedLabelsByteBuffer.Stride, this.extractedLabelsByteBuffer.Width, this.extractedLabelsByteBuffer.Height));
                m_debugImageSaver.SaveFromBuffer(this.extractedLabelsByteBuffer.Buffer, "ExtractLabels.ContourOfLabels.bmp", true);

                // Where the label image is 0, the contour pixel is set to the overlay transparency
                // value, subject to the background check on the target. Screen and inspection
                // drawing later check for this value as well as 0.
                this.TraceResult(this.parallelGrayToGray.Process(this.extractedLabelsByteBuffer.MemoryPtr, this.contourByteBuffer.MemoryPtr, this.extractedLabelsByteBuffer.Stride, this.extractedLabelsByteBuffer.Width, this.extractedLabelsByteBuffer.Height));
                m_debugImageSaver.SaveFromBuffer(this.contourByteBuffer.Buffer, "ExtractLabels.ContourTransparency.bmp", true);

                this.postProcessingTask.ExpansionSize = AutoMatrixDetectionSettings.ExpansionSizeInPixel;
                this.postProcessingTask.FillingHoleSize = AutoMatrixDetectionSettings.FillingHoleSizeInPixel;
                // Expansion and hole-filling sizes are re-read from the settings on every call.
                this.postProcessingTask.Run(this.extractedLabelsByteBuffer.MemoryPtr, this.contourByteBuffer.MemoryPtr, this.extractedLabelsByteBuffer.Stride, this.extractedLabelsByteBuffer.Width, this.extractedLabelsByteBuffer.Height);

                if (!suppressClearingOfDisabledLanesFromContourBuffer)
                {
                    this.ClearDisabledLanesFromContourBuffer(roi);
                }
            }
        }

        /// <summary>
        /// Flood-fills the repeat image from a seed inside roi using the magic wand threshold,
        /// bounded by existing zones of the chosen type, and returns the filled region. Only the
        /// seed's X is shifted by roi.Left; its Y is used as given.
        /// </summary>
        public Region MagicWandProcessing(Image userZones, System.Windows.Point seed, ZoneType zoneType, Rectangle roi)
        {
            // Initially the offset when doFlood is called was not set and it calculated incorrectly. Setting it here
            var seedToSet = seed.ToGdiPoint();
            seedToSet.X += roi.Left;
            this.floodFillTask.Seed = seedToSet;
            this.floodFillTask.Threshold = MagicWandThreshold;
            m_debugImageSaver.SaveFromBuffer(this.magicWandByteBuffer.Buffer, "MagicWandProcessing_BeforeRun.bmp", true);

            // The bounds are rebuilt on every call because the user zones change between calls.
            this.PrepareFloodBoundsBuffer(userZones, zoneType);
            this.floodFillTask.PostProcessingBuffer = this.magicWandPostProcessingByteBuffer.Buffer.MemoryPtr;            
            this.floodFillTask.FloodBoundsBufferPointer = this.magicWandFloodBoundsByteBuffer.Buffer.MemoryPtr;
            this.floodFillTask.ExpansionSize = AutoMatrixMagicWandToolSettings.ExpansionSizeInPixel;
            this.floodFillTask.FillingHoleSize = AutoMatrixMagicWandToolSettings.FillingHoleSizeInPixel;
            // For path cropping
            this.floodFillTask.LeftMin = roi.Left;
            this.floodFillTask.RightMax = roi.Right;
            var bitmapImageData = this.SingleRepeatImage.Lock();
            this.TraceResult(this.floodFillTask.Run(bitmapImageData.Scan0, this.magicWandByteBuffer.MemoryPtr, bitmapImageData.Stride, bitmapImageData.Width, bitmapImageData.Height));
            this.SingleRepeatImage.Unlock(bitmapImageData);

            if (!this.floodFillTask.ResultRegion.IsEmpty)
            {
                m_debugImageSaver.SaveFromBuffer(this.magicWandByteBuffer.Buffer, "MagicWandProcessing_AfterRun.bmp", true);
                m_debugImageSaver.SaveFromRegion(this.floodFillTask.ResultRegion, "MagicWandProcessing_ResultRegion.bmp");
            }


            // Note: ResultRegion is relative to ROI!
            return this.floodFillTask.ResultRegion;
        }

        private void PrepareFloodBoundsBuffer(Image userZones, ZoneType zoneType)
        {
            this.magicWandFloodBoundsByteBuffer.Clear(255); // Set to white to accept any surface within the Region
            m_debugImageSaver.SaveFromImage(userZones, "PrepareFloodBoundsBuffer_userDrawnZonesImage.bmp");
            this.parallelUserDataToFloodBoundsBufferTasks.Tasks.ForEach(x =>
            {
                // Only pixels with the pen colour of the requested zone type are checked.
                // InitTasks set these tasks to write 0, so those pixels become 0 and all others
                // stay 255.
                x.ColorsToCheck = new List<Color> { DrawPenCommand.GetPen((int)zoneType).Color };
            });
            var userZonesBitmapData = userZones.Lock();
            this.TraceResult(this.parallelUserDataToFloodBoundsBufferTasks.Process(userZonesBitmapData.Scan0, this.magicWandFloodBoundsByteBuffer.MemoryPtr, userZonesBitmapData.Stride, userZonesBitmapData.Width, userZonesBitmapData.Height));
            userZones.Unlock(userZonesBitmapData);

            m_debugImageSaver.SaveFromBuffer(this.magicWandFloodBoundsByteBuffer.Buffer, "PrepareFloodBoundsBuffer_magicWandFloodBoundsByteBuffer.bmp", true);
        }

        #endregion

        #region Graphic operations

        /// <summary>
        /// Update the overlay buffer to be displayed on the GUI.
        /// </summary>
        /// <param name="overlayImage"></param>
        /// <param name="offset"></param>
        /// <param name="allZonesSelected"></param>
        /// <param name="userDrawnZones"></param>
        /// <returns></returns>
        public (WpfImage overlayImage, System.Windows.Rect overlayRect) FillOverlayBuffer(Vector offset, bool allZonesSelected, Image userDrawnZones, WpfImage overlayImage = null)
        {
            // Renders the repeat image with zone colours into a WPF bitmap. It reuses overlayImage
            // while its size still matches the repeat and creates a new one otherwise, so the
            // caller should keep the returned image for the next call.
            this.TraceMethodName(MethodInfo.GetCurrentMethod().Name);

            lock (this.guiImageAccessSyncObject)
            {
                var overlayBackgroundImageBitmapData = this.SingleRepeatImage.Lock();
                var laneServiceLanes = LaneService.GetInspectionLanes();
                // The rendered area spans only the enabled inspection lanes horizontally and the
                // full repeat height, clipped to the image. Lanes from 120 to 1880 on a 2000 × 900
                // repeat, for example, give (120, 0, 1760, 900).
                var overlayRect = Rectangle.Intersect(new Rectangle(Point.Empty, this.SingleRepeatImage.Size), new Rectangle(LaneServiceExtensions.GetLeftEnabledInspectionLaneBoundary(laneServiceLanes), 0, LaneServiceExtensions.GetRightEnabledInspectionLaneBoundary(laneServiceLanes) - LaneServiceExtensions.GetLeftEnabledInspectionLaneBoundary(laneServiceLanes), this.SingleRepeatImage.Height));
                var size = this.SingleRepeatImage.Size;

                // If the image dimensions changed, we need to also adapt the WriteableBitmap.
                if ((overlayImage == null) || (overlayImage.Width != this.SingleRepeatImage.Width) || (overlayImage.Height != this.SingleRepeatImage.Height))
                {
                    overlayImage = new WpfImage(this.SingleRepeatImage.Width, this.SingleRepeatImage.Height, Color.FromArgb(255, Color.White)); // Set to 0 => Invalid format for creating a bitmap
                }
                var overlayBitmap = overlayImage.Writeable;                

                // With all zones selected, the label image prepared by FillSelectionBuffer is
                // drawn, moved by the inverted drag offset. Otherwise the user's zones are drawn
                // in place.
                var pixelMapImageToUse = allZonesSelected ? this.cclLabelImage32bpp : userDrawnZones;
                m_debugImageSaver.SaveFromImage(pixelMapImageToUse, $"FillOverlayBuffer.pixelMapImageToUse_{(allZonesSelected ? "cclLabelImage32bpp" : "userDrawnZonesImage")}.bmp");

                this.drawOverlayTask.ResultImagePointer = this.extractedLabelsByteBuffer.MemoryPtr;
                this.drawOverlayTask.OverlayOpaqueness = 1.0;
                this.drawOverlayTask.OverlayColors = allZonesSelected ? this.overlayColorsAllZonesSelected : this.overlayColors;
                this.drawOverlayTask.SourceImageOffset = Point.Empty;
                this.drawOverlayTask.TargetImageSize = size;
                this.drawOverlayTask.Roi = overlayRect;
                this.drawOverlayTask.PixelMapOffset = allZonesSelected ? offset.Invert().ToPoint() : new System.Windows.Point();
                
                var pixelMapTempBitmapData = pixelMapImageToUse.Lock();
                this.drawOverlayTask.PixelMap = pixelMapTempBitmapData.Scan0;

                m_debugImageSaver.SaveFromWriteableBitmap(overlayBitmap, "FillOverlayBuffer.overlayBitmap_Before.bmp");
                                
                overlayBitmap.Lock();
                
                // The height comes from overlayRect, which starts at row 0 and covers the full
                // repeat height.
                this.TraceResult(this.drawOverlayTask.Run(overlayBackgroundImageBitmapData.Scan0, overlayBitmap.BackBuffer, overlayBackgroundImageBitmapData.Stride, overlayBackgroundImageBitmapData.Width, overlayRect.Height));
                // In case we are in AutoMatrix mode, we need to oversaturate the overlay bitmap with AM contour data as this one is read-only.
                if (AutoMatrixDetectionSettings.Enabled && !allZonesSelected)
                {
                    this.AutoMatrixDataToZoneEditor(overlayBitmap.BackBuffer, this.SingleRepeatImage.Size, overlayRect);
                }               
                // In case we are in non-AllZone Mode, disabled lanes are overlayed
                if (!allZonesSelected)
                {
                    // Disabled lanes are painted in the mask colour. The areas outside the lanes
                    // are left out here, since overlayRect already excludes them.
                    this.DisabledLanesToTarget(overlayBitmap.BackBuffer, overlayBitmap.BackBufferStride, size.Width, size.Height, 0, 0,new AssignWithTransparencyUint(), ZoneProcessingSettings.MaskColor, true);
                }
                
                // Only the rendered lane area is marked dirty, so WPF refreshes just that part of
                // the bitmap.
                overlayBitmap.AddDirtyRect(new Int32Rect(overlayRect.X, overlayRect.Y, overlayRect.Width, overlayRect.Height));
                overlayBitmap.Unlock();
                pixelMapImageToUse.Unlock(pixelMapTempBitmapData);
                
                this.SingleRepeatImage.Unlock(overlayBackgroundImageBitmapData);
                m_debugImageSaver.SaveFromWriteableBitmap(overlayBitmap, "FillOverlayBuffer.overlayBitmap_After.bmp");
                return (overlayImage, overlayRect.ToWpfRectangle());
            }
        }

        /// <summary>
        /// Modifys the drawn contour to identify and use additionaly detected edges lines which are connected to line end points.
        /// </summary>
        /// <param name="line">Drawn contour.</param>
        /// <param name="drawnEdges">Collection of detected edges in drawn area arround drawn contour.</param>
        /// <returns>Drawn contour.</returns>
        public LineStruct PostProcessDrawnContour(LineStruct line, List<LineStruct> drawnEdges)
        {
            // A maximum distance of 0 or less returns the line unchanged.
            var maxDistPix = AutoMatrixDetectionSettings.ContourNeighbourhoodDetectionMaximumDistanceInPixel;
            var modifiedLine = line;
            if (maxDistPix > 0)
            {
                // First tries snapping to the nearest detected edge line within the distance. If
                // that returns the same line, the end points are moved to the nearest contour
                // pixels in the contour buffer instead.
                modifiedLine = GraphicCalculations.ConnectToClosestLine(line, drawnEdges, maxDistPix);
                if (modifiedLine == line)
                {
                    var modifiedLineCoordinates = modifiedLine;
                    var X1 = modifiedLineCoordinates.X1;
                    var Y1 = modifiedLineCoordinates.Y1;
                    var X2 = modifiedLineCoordinates.X2;
                    var Y2 = modifiedLineCoordinates.Y2;
                    // The end points are passed by reference so the call can move them.
                    BinaryImageTask.GetClosestForegroundPixelToLine(ref X1, ref Y1, ref X2, ref Y2, maxDistPix, this.contourByteBuffer.MemoryPtr, this.contourByteBuffer.Stride, this.contourByteBuffer.Width, this.contourByteBuffer.Height);
                    modifiedLine = new LineStruct(X1, Y1, X2, Y2);
                }
            }

            return modifiedLine;
        }

        private void ClearDisabledLanesFromContourBuffer(Rectangle roi)
        {
            // The rectangles cover the areas outside the lanes plus each disabled lane, at full
            // working width and repeat height. The roi argument is not used to limit them.
            var rectanglesToClear = this.GetLaneRectangles(this.fullWidth, this.repeatHeight, 0, 0);
            var buffer = this.contourByteBuffer;

            // With no lanes to clear, the contour buffer stays as it is.
            if (rectanglesToClear.Count < 1)
                return;

            this.parallelRectanglesToGray.Tasks.ForEach(x =>
            {
                x.SetRectangles(rectanglesToClear);
                x.AssignOperator = new AssignEqualsByte();
                // 255 is the contour buffer's cleared value, so these areas look the same as a
                // reset buffer.
                x.ColorToSet = 255;
            });

            this.TraceResult(this.parallelRectanglesToGray.Process(buffer.MemoryPtr, IntPtr.Zero, buffer.Stride, buffer.Width, buffer.Height));
        }

        public void ClearMagicWandBuffer()
        {
            this.magicWandByteBuffer?.Clear(255); // ClearMemory: Set to white to allow flood fill to resume
        }

        /// <summary>
        /// Writes the edited zones to the zone pixel map. The magic wand buffer is reset first, so
        /// the next edit starts from an empty flood result.
        /// </summary>
        public void CompleteEditing(Image image)
        {
            this.ClearMagicWandBuffer();
            ZoneMapService.FillZonePixelMap(image);
        }

        public void InvertedPixelFromLabelImageToNewZone(Image userZones, Color targetColor)
        {
            m_debugImageSaver.SaveFromImage(userZones, "InvertedPixelFromLabelImageToNewZone.userDrawnZones.bmp");
            this.cclLabelImage32bpp.PaintForegroundBackground(userZones, Color.White, Color.White, targetColor);
            m_debugImageSaver.SaveFromImage(userZones, "InvertedPixelFromLabelImageToNewZone.mZonePixelMap.bmp");
        }
        
        /// <summary>
        /// Fill Contour image with user zones and gray rectangles to be used in parallel task later 
        /// to handle selection 
        /// </summary>
        /// <param name="userZones"></param>
        /// <param name="shapesToMove"></param>
        /// <param name="doInvert"></param>
        public void FillSelectionBuffer(Image userZones, List<nqShape> shapesToMove = null, bool doInvert = false)
        {
            userZones.CopyTo(this.cclLabelImage32bpp);

            m_debugImageSaver.SaveFromImage(this.cclLabelImage32bpp, "ChangeAllZonesSelectedState.cclImage_BeforeFillShapes.bmp");
            m_debugImageSaver.SaveFromImage(userZones, "ChangeAllZonesSelectedState.userDrawnZones.bmp");

            var userZoneBuffer = userZones.Lock();
            var cclBuffer = this.cclLabelImage32bpp.Lock();
            // The label image is set to all 255 bytes before recolouring, so afterwards only the
            // selected zone pixels differ from white.
            ImageTask.FillImageData(cclBuffer.Scan0, 255, cclBuffer.Stride * cclBuffer.Height);

            // Inverting selects the white user-zone pixels; otherwise any matrix, secondary or
            // mask pixel is selected. In both cases the selected pixels are written in the matrix
            // pen colour.
            if (doInvert)
            {
                parallelUserDrawnZonesToAllZonesSelected.Tasks.ForEach(x => x.ColorsToCheck = new List<Color> { Color.White });
            }
            else
            {
                parallelUserDrawnZonesToAllZonesSelected.Tasks.ForEach(x => x.ColorsToCheck = zoneColorsPixelMap);
            }

            this.TraceResult(parallelUserDrawnZonesToAllZonesSelected.Process(userZoneBuffer.Scan0, cclBuffer.Scan0, userZoneBuffer.Stride, userZoneBuffer.Width, userZoneBuffer.Height));

            this.cclLabelImage32bpp.Unlock(cclBuffer);
            userZones.Unlock(userZoneBuffer);

            m_debugImageSaver.SaveFromImage(this.cclLabelImage32bpp, "ChangeAllZonesSelectedState.cclImage_AfterUserDrawnZonesAdded.bmp");

            // The shapes being moved are painted next: white when inverting, matrix colour
            // otherwise. Rectangles and ellipses use their bounding box and polygons their point
            // list; other shape types are skipped.
            var fillBrush = doInvert ? Brushes.White : DrawPenCommand.BrushMatrix;

            if (shapesToMove != null)
            {
                foreach (var shape in shapesToMove)
                {
                    if (shape is nqShapeRectangle )
                    {
                        cclLabelImage32bpp.FillRectangle(fillBrush, shape.BoundingBox);
                    }
                    else if (shape is nqShapeEllipse)
                    {
                        cclLabelImage32bpp.FillEllipse(fillBrush, shape.BoundingBox);
                    }
                    else
                    {
                        var polygonShape = shape as nqShapePolygon;
                        if (polygonShape != null)
                        {
                            cclLabelImage32bpp.FillPolygon(fillBrush, polygonShape.PolygonPoints.ToArray());
                        }
                    }
                }
            }

            m_debugImageSaver.SaveFromImage(this.cclLabelImage32bpp, "ChangeAllZonesSelectedState.cclImage_AfterShapesAdded.bmp");
        }

        #endregion        
        #region Contour data handling to zone or inspection buffer

        /// <summary>
        /// Determine the bounding box covering all (rectangular, elliptic and polygonal) areas of zones.
        /// </summary>
        /// <param name="shapes"></param>
        /// <returns></returns>
        public bool DetermineCurrentZoneBoundaries(List<nqShape> shapes)
        {
            // Unions the shapes' bounding boxes with the area of non-background pixels in the
            // label image and stores the result in BoundingBoxOfAllZones. Returns whether that box
            // has a positive size. A null list throws.
            if (shapes == null)
                throw new ArgumentNullException("shapes");

            // The start values let the first shape set the box. With an empty list the box's right
            // edge is 0, so a union with a label area yields the label area alone. Without label
            // pixels the width stays negative and false is returned.
            var left = Int32.MaxValue;
            var top = Int32.MaxValue;
            var right = 0;
            var bottom = 0;

            foreach (var shape in shapes)
            {
                var boundingBox = shape.BoundingBox;
                left = Math.Min(left, boundingBox.Left);
                top = Math.Min(top, boundingBox.Top);
                right = Math.Max(right, boundingBox.Right);
                bottom = Math.Max(bottom, boundingBox.Bottom);
            }

            var shapesBoundingBox = Rectangle.FromLTRB(left, top, right, bottom);

            // On LV2 2 zones cases it should expand its current limits to fit 
            // to the new scanned information (to identify and adapt eg collapsing canister).
            var imageBufferData = this.cclLabelImage32bpp.Lock();
            this.boundingBoxFromUserDrawnZonesTask.Run(imageBufferData.Scan0, IntPtr.Zero, imageBufferData.Stride, imageBufferData.Width, imageBufferData.Height);
            var boundingBoxFromZoneData = this.boundingBoxFromUserDrawnZonesTask.Boundary;
            var newShapesBoundingBox = shapesBoundingBox;
            // Only a label area of positive size is merged.
            if (((boundingBoxFromZoneData.Width > 0) && (boundingBoxFromZoneData.Height > 0)))
            {
                newShapesBoundingBox = Rectangle.Union(shapesBoundingBox, boundingBoxFromZoneData);
            }

            // The left edge is clamped at 0 and the width at the repeat width.
            newShapesBoundingBox.X = Math.Max(0, newShapesBoundingBox.X);
            newShapesBoundingBox.Width = Math.Min(SingleRepeatImage.Width, newShapesBoundingBox.Width);
            this.cclLabelImage32bpp.Unlock(imageBufferData);
            this.BoundingBoxOfAllZones = newShapesBoundingBox;

            return newShapesBoundingBox.Width > 0 && newShapesBoundingBox.Height > 0;
        }

        /// <summary>
        /// Update the data to the main window display, i.e. to the WPF image control. It renders the gray image and overlays the image with
        /// additional colors, which represent the zones. As no zones are defined for the FI in the beginning, all pixels are drawn as gray.
        /// </summary>
        public void DrawMask(Image targetImage, bool hideAutoMatrix, int columnsInUse, int rowsInUse, int offsetY)
        {
            // Paints the auto-matrix contour, the zone map and the lane areas into targetImage for
            // the main window, shifted down by offsetY and limited to columnsInUse × rowsInUse.
            // Without fine inspection or without a reference image it returns without drawing.
            if (!InspectionSettings.UseFineInspection)
            {
                return;
            }

            var referenceInfo = ((IReferenceImageService)ReferenceImageService).ReferenceImageInfo;
            if (referenceInfo.IsEmpty)
            {
                return;
            }
            // When no repeat is loaded, or the zone map's rows differ from the reference, the map
            // is resized and its used lines cleared. Processing is then re-initialised from the
            // reference selection before drawing.
            if (this.SingleRepeatImage == null || ZoneMapService.ZonePixelMap.RowsInUse != referenceInfo.RowsInUse)
            {
                ZoneMapService.ZonePixelMap.RowsInUse = referenceInfo.RowsInUse;
                ZoneMapService.ZonePixelMap.ClearUsedLines(); //Break the cycle of updating Single repeat until the zone editor is entered.
                this.UpdateSingleRepeat(referenceInfo.CurrentSelection);
                //Size might have changed nationally call InitializeBuffers 
                this.InitializeBuffers(true);
            }

            // Checked only after the re-initialisation above, so that step still runs before the
            // exception for a null target.
            if (targetImage == null)
            {
                throw new ArgumentNullException("targetImage");
            }

            var settings = ZoneProcessingSettings;
            var targetImageRoi = new Rectangle(0, 0, columnsInUse, rowsInUse);

            lock (this.guiImageAccessSyncObject)
            {
                var overlayBitmapData = targetImage.Lock();
                var zoneBitmapTemp = new Image(ZoneMapService.ZonePixelMap.ToBitmap(false), "temp");
                var zoneBitmapData = zoneBitmapTemp.Lock();

                // Render image

                if (!hideAutoMatrix)
                {
                    // The auto-matrix contour is written first, and the zone map colours are
                    // written after it.
                    this.contourToScreen.Roi = targetImageRoi;
                    this.contourToScreen.TargetImageSize = targetImage.Size;
                    this.contourToScreen.TargetImageOffset = new Point(0, offsetY);
                    this.contourToScreen.ColorsToSet = this.CurrentContourToScreenZoneColorsToSet;
                    this.AutoMatrixDataToTargetImage(overlayBitmapData.Scan0, this.contourToScreen);
                }

                // Final rendering of zone map, i.e. everything containing a color X becomes gray (as we display all elements as gray).
                new ColorToColor
                {
                    // Both colour lists are in matrix, secondary, mask order, which pairs each pen
                    // colour with its display colour.
                    Roi = targetImageRoi,
                    TargetImageSize = targetImage.Size,
                    TargetImageOffset = new Point(0, offsetY),
                    AssignOperator = new AssignWithTransparencyUint(),
                    CompareOperator = new CompareEqualsColor(),
                    ColorsToCheck = zoneColorsPixelMap,
                    ColorsToSet = new List<Color> { settings.MatrixColor, settings.SecondaryZoneColor, settings.MaskColor }
                }.Execute(zoneBitmapData.Scan0, overlayBitmapData.Scan0, zoneBitmapData.Stride, zoneBitmapData.Width, zoneBitmapData.Height);
                zoneBitmapTemp.Unlock(zoneBitmapData);
                // The temporary zone map bitmap is created anew on every call, so it is disposed
                // here.
                zoneBitmapTemp.Dispose();

                m_debugImageSaver.SaveFromImage(targetImage, "DynamicDataToMainWindow.targetImage_0-initial.bmp");
                m_debugImageSaver.SaveFromBuffer(this.contourByteBuffer.Buffer, "DynamicDataToMainWindow.contourByteBuffer.bmp", true);
                
                m_debugImageSaver.SaveFromImage(targetImage, "DynamicDataToMainWindow.targetImage_1-autoMatrix_.bmp");

                // Disabled lanes and the areas outside the lanes are drawn last in the mask
                // colour, with the same vertical offset.
                this.DisabledLanesToTarget(overlayBitmapData.Scan0, overlayBitmapData.Stride, overlayBitmapData.Width, overlayBitmapData.Height, 0, offsetY, new AssignWithTransparencyUint(), ZoneProcessingSettings.MaskColor);

                targetImage.Unlock(overlayBitmapData);                
                m_debugImageSaver.SaveFromImage(targetImage, "DynamicDataToMainWindow.targetImage_2-disabledLanes.bmp");
            }
        }

        /// <summary>
        /// Update the data to the ZoneEditor dialog
        /// </summary>
        /// <param name="targetImagePointer"></param>
        /// <param name="targetSize"></param>
        /// <param name="roi"></param>
        private void AutoMatrixDataToZoneEditor(IntPtr targetImagePointer, Size targetSize, Rectangle roi)
        {
            // Draws the auto-matrix contour into the editor bitmap with no vertical offset,
            // limited to roi, in the colours for the current zone type.
            this.contourToScreen.Roi = roi;
            this.contourToScreen.TargetImageOffset = new Point(0, 0);
            this.contourToScreen.TargetImageSize = targetSize;
            this.contourToScreen.ColorsToSet = this.CurrentContourToScreenZoneColorsToSet;
            this.AutoMatrixDataToTargetImage(targetImagePointer, this.contourToScreen);
        }

        /// <summary>
        /// Update the data to the inspection zones buffer that is handed over to the inspection process.
        /// </summary>
        /// <param name="inspectionZones"></param>
        public void AutoMatrixDataToInspectionZones(ExclusiveNativeBuffer inspectionZones)
        {
            // A null buffer is ignored.
            if (inspectionZones == null)
            {
                return;
            }
            // The ROI and target size come from the buffer's used columns and rows. The
            // subsampling factors are passed on from the inspection settings.
            this.contourToInspectionZones.Roi = new Rectangle(0, 0, inspectionZones.ColumnsInUse, inspectionZones.RowsInUse);
            this.contourToInspectionZones.TargetImageSize = new Size(inspectionZones.ColumnsInUse, inspectionZones.RowsInUse);
            this.contourToInspectionZones.ColorsToSet = this.CurrentContourToInspectionZoneColorsToSet;
            this.contourToInspectionZones.AssignOperator = this.CurrentContourToInspectionZoneAssignOperator;
            this.contourToInspectionZones.SubsamplingHorizontal = InspectionSettings.SubsamplingHorizontal;
            this.contourToInspectionZones.SubsamplingVertical = InspectionSettings.SubsamplingVertical;
            this.AutoMatrixDataToTargetImage(inspectionZones.MemoryPtr, this.contourToInspectionZones);
        }

        /// <summary>
        /// Fills with black the columns left of leftMost and from rightMost to the buffer width,
        /// plus top and bottom bands when requested. For example, leftMost 120 blackens columns 0
        /// to 119. The method is static and uses no instance state.
        /// </summary>
        public static void ClearOutOfBoundaryPixelsOnInspectionZones(ExclusiveNativeBuffer inspectionZones, int leftMost, int rightMost, int numberOfLinesToIgnoreOnTopAndBottom = 0)
        {
            if (inspectionZones == null)
            {
                return;
            }
            var stride = inspectionZones.ColumnsInUse;
            var width = inspectionZones.Width;
            var height = inspectionZones.RowsInUse;

            var colorFillTask = new ColorFill { FillColor = Color.Black };

            // Left
            var leftArea = Rectangle.FromLTRB(0, 0, Math.Max(0, leftMost), height);
            // A leftMost of 0 or less gives an empty area, which is skipped.
            if (!ImageUI.WpfControls.GraphicExtensions.IsAreaEmpty(leftArea))
            {
                colorFillTask.Roi = leftArea;
                colorFillTask.Run(inspectionZones.MemoryPtr, IntPtr.Zero, stride, width, height);
            }

            // Right
            var rightArea = Rectangle.FromLTRB(rightMost, 0, width, height);
            if (!ImageUI.WpfControls.GraphicExtensions.IsAreaEmpty(rightArea))
            {
                colorFillTask.Roi = rightArea;
                colorFillTask.Run(inspectionZones.MemoryPtr, IntPtr.Zero, stride, width, height);
            }

            // Top and Bottom
            if (numberOfLinesToIgnoreOnTopAndBottom > 0)
            {
                // The top band covers the first numberOfLinesToIgnoreOnTopAndBottom rows, e.g.
                // rows 0 to 2 for a value of 3.
                colorFillTask.Roi = new Rectangle(0, 0, width, numberOfLinesToIgnoreOnTopAndBottom);
                colorFillTask.Run(inspectionZones.MemoryPtr, IntPtr.Zero, stride, width, height);
                colorFillTask.Roi = new Rectangle(0, height - numberOfLinesToIgnoreOnTopAndBottom - 1, width, numberOfLinesToIgnoreOnTopAndBottom + 1);
                colorFillTask.Run(inspectionZones.MemoryPtr, IntPtr.Zero, stride, width, height);
            }
        }

        #endregion
        #region Private functions: Render gray image

        /// <summary>
        /// Two identical colours per zone type, matching the two gray values that contourToScreen
        /// checks. Mask and Secondary have their own pairs, and everything else gets the matrix
        /// pair.
        /// </summary>
        private List<Color> CurrentContourToScreenZoneColorsToSet
        {
            get
            {
                switch (AutoMatrixDetectionSettings.ZoneType)
                {
                    case ZoneType.Mask:
                        return this.contourToScreenColorsMask;

                    case ZoneType.Secondary:
                        return this.contourToScreenColorsSecondary;
                }

                return this.contourToScreenColorsMatrix;
            }
        }

        /// <summary>
        /// Does nothing before InitializeBuffers has created the contour buffer. Otherwise it runs
        /// the given colouring task from the contour buffer, at the buffer's full size, into the
        /// target pointer.
        /// </summary>
        private void AutoMatrixDataToTargetImage(IntPtr targetImagePointer, GrayToColor contourDrawingTask)
        {
            if (this.contourByteBuffer == null)
            {
                return;
            }
            m_debugImageSaver.SaveFromBuffer(this.contourByteBuffer.Buffer, "AutoMatrixDataToTargetImage_ContourBufferInput.bmp", true);
            this.TraceResult(contourDrawingTask.Run(this.contourByteBuffer.MemoryPtr, targetImagePointer, this.contourByteBuffer.Stride, this.contourByteBuffer.Width, this.contourByteBuffer.Height));
        }

        /// <summary>
        /// Returns without drawing when there are no rectangles. Otherwise the rectangles are
        /// coloured within a ROI of the full target size.
        /// </summary>
        private void DisabledLanesToTarget(IntPtr targetImagePointer, int targetStride, int targetWidth, int targetHeight, int targetOffsetX, int targetOffsetY, IAssignOperator<uint> assignOperator, Color colorToSet, bool suppressOuterLaneAreas = false)
        {
            var rightIncludeLaneBoundary = this.GetLaneRectangles(targetWidth, targetHeight, targetOffsetX, targetOffsetY, true, suppressOuterLaneAreas);

            if (rightIncludeLaneBoundary.Count == 0)
            {
                return;
            }

            this.rectanglesToColorTask.SetRectangles(rightIncludeLaneBoundary);
            this.rectanglesToColorTask.AssignOperator = assignOperator;
            this.rectanglesToColorTask.ColorToSet = colorToSet;
            this.rectanglesToColorTask.Roi = new Rectangle(0, 0, targetWidth, targetHeight);
            this.TraceResult(this.rectanglesToColorTask.Run(targetImagePointer, IntPtr.Zero, targetStride, targetWidth, targetHeight));
        }

        /// <summary>
        /// Collects rectangles for the area left of the lanes, each disabled lane and the area
        /// right of the lanes, all at full height and shifted by the target offsets.
        /// suppressOuterLaneAreas drops the two outer areas. Enabled lanes never produce a
        /// rectangle.
        /// </summary>
        private List<Rectangle> GetLaneRectangles(int targetImageWidth, int targetHeight, int targetOffsetX, int targetOffsetY, bool disabledLanesOnly = false, bool suppressOuterLaneAreas = false)
        {
            var laneServiceLanes = LaneService.GetInspectionLanes();
            var laneCount = laneServiceLanes.Length;
            var rectangles = new List<Rectangle>();
            if (!suppressOuterLaneAreas && LaneServiceExtensions.GetLeftLaneBoundary(laneServiceLanes) > 0)
            {
                rectangles.Add(new Rectangle(targetOffsetX, targetOffsetY, LaneServiceExtensions.GetLeftLaneBoundary(laneServiceLanes), targetHeight));
            }

            var lastDisabledLaneCounter = Int32.MaxValue;
            for (var laneCounter = 0; laneCounter < laneCount; laneCounter++)
            {
                var lane = laneServiceLanes[laneCounter];
                if (!disabledLanesOnly || !lane.Enabled)
                {
                    if (!lane.Enabled)
                    {
                        rectangles.Add(new Rectangle(targetOffsetX + lane.LeftCam, targetOffsetY, lane.WidthCam, targetHeight));
                        
                        // For consecutive disabled lanes, the previous rectangle is widened up to
                        // this lane's left edge so no gap remains between them. It is second to
                        // last because the current one was just added. Example: previous lane
                        // starting at 100 and 200 wide ends at 300; this lane starts at 310, so
                        // the previous one grows by 10.
                        if (lastDisabledLaneCounter == laneCounter - 1)
                        {
                            var previousRectangleIndex = rectangles.Count - 2;
                            var previousRectangle = rectangles[previousRectangleIndex];
                            var widthDifference = lane.LeftCam - (previousRectangle.Right - targetOffsetX);
                            if (widthDifference > 0)
                            {
                                previousRectangle.Width += widthDifference;
                                rectangles[previousRectangleIndex] = previousRectangle;
                            }
                        }
                        lastDisabledLaneCounter = laneCounter;
                    }
                }
            }

            if (!suppressOuterLaneAreas)
            {
                var rightIncludeLaneBoundary = LaneServiceExtensions.GetRightLaneBoundary(laneServiceLanes);
                // The right outer area runs from the right lane boundary to the target width.
                // There is none when the lanes reach the edge.
                if (rightIncludeLaneBoundary < targetImageWidth)
                {
                    rectangles.Add(new Rectangle(targetOffsetX + rightIncludeLaneBoundary, targetOffsetY, targetImageWidth - rightIncludeLaneBoundary, targetHeight));
                }
            }
            return rectangles;
        }

        #endregion
        #region Tracing

        private void TraceMethodName(String methodName)
        {
            if (this.tracingDisabled)
                return;

            InternalTrace.WriteLine("");
            InternalTrace.WriteLine(methodName);
            InternalTrace.WriteLine(new String('-', methodName.Length));
        }

        /// <summary>
        /// Returns the traced milliseconds, or 0 when tracing is off. The callers in this class
        /// ignore the value.
        /// </summary>
        private double TraceResult(ImageTaskResult result)
        {
            if (this.tracingDisabled)
                return 0;

            var timeElapsed = result.ProcessingTime.TotalMilliseconds;
            InternalTrace.WriteLine("'{0}' required {1} ms", result.TaskName, timeElapsed);

            return timeElapsed;
        }

        private int TraceResult(ParallelTaskResult result)
        {
            if (this.tracingDisabled)
                return 0;

            var timeElapsed_ms = result.MillisecondsElapsedParallel;
            InternalTrace.WriteLine("{0} parallel tasks of '{1}' required {2} ms (instead of {3} ms)", result.NumberOfTasks, result.TaskName, timeElapsed_ms, result.MillisecondsElapsedSequential);

            return timeElapsed_ms;
        }

        #endregion
        #region Initialize tasks and buffers

        private void InitTasks()
        {
            // Each parallel manager here is built with this 3 × 3 setting over the working width
            // and repeat height.
            var numberOfTaskLines = 3;
            var numberOfTaskColumns = 3;
            var repeatHeight = this.repeatHeight;

            #region Task initialization

            // Smoothing
            this.parallelSmoothImage = new ParallelTaskManager<KernelProcessing>(numberOfTaskColumns, numberOfTaskLines, this.fullWidth, this.repeatHeight);
            parallelSmoothImage.Tasks.ForEach(x =>
            {
                x.KernelProcessor = new MeanProcessor();
                x.IsGray = true;
            });

            // Edge detection
            this.parallelFindEdges = new ParallelTaskManager<KernelProcessing>(numberOfTaskColumns, numberOfTaskLines, this.fullWidth, this.repeatHeight);
            parallelFindEdges.Tasks.ForEach(x =>
            {
                x.KernelProcessor = new SobelProcessor();
                x.IsGray = true;
            });

            // Color to grayscale conversion
            this.parallelColorToGrayConversion = new ParallelTaskManager<ColorToGrayConversion>(numberOfTaskColumns, numberOfTaskLines, this.fullWidth, this.repeatHeight);
            parallelColorToGrayConversion.Tasks.ForEach(x =>
            {
                x.Mode = ImageTask.ColorToGrayConversionMode.Maximum;
            });

            // Conversion of flood boundaries
            this.parallelUserDataToFloodBoundsBufferTasks = new ParallelTaskManager<ColorToGray>(numberOfTaskColumns, numberOfTaskLines, this.fullWidth, this.repeatHeight);
            this.parallelUserDataToFloodBoundsBufferTasks.Tasks.ForEach(x =>
            {
                x.GrayValuesToSet = new List<byte> { 0 };
                x.CompareOperator = new CompareEqualsColor();
            });
            
            // Threshold task for contour (reading from Edge Detected Image)
            this.parallelContourFromEdges = new ParallelTaskManager<Thresholding>(numberOfTaskColumns, numberOfTaskLines, this.edgeByteBuffer.Width, repeatHeight);
            this.parallelContourFromEdges.Tasks.ForEach(x =>
            {
                x.Thresholds = AutoMatrixColorThreshold; 
            });
            
            // Task to copy the contour drawn by user from the overlay bitmap into a mask
            this.parallelContourDrawnByUser = new ParallelTaskManager<ColorToGray>(numberOfTaskColumns, numberOfTaskLines, this.fullWidth, this.repeatHeight);
            this.parallelContourDrawnByUser.Tasks.ForEach(x =>
            {
                x.ColorsToCheck = this.drawnContourColorsFromOverlay;
                x.GrayValuesToSet = drawnContourGrayValuesToSet;
            });
            
            // Task to fill labels outlined by user (surrounded by 'contourBitmap')
            this.contourBasedLabelExtractionTask.IsExclusionCriterionWidthOrHeight = AutoMatrixDetectionSettings.LabelExtractionBlobExclusionCriterionWidthOrHeight;
            this.contourBasedLabelExtractionTask.MinimumSize = AutoMatrixDetectionSettings.LabelExtractionBlobMinimumSize;
            
            // Task to invert label image respective overlay bitmap
            this.parallelInvert = new ParallelTaskManager<BinaryInvert>(numberOfTaskColumns, numberOfTaskLines, this.fullWidth, this.repeatHeight);
            
            // Task to create contour image of labels
            this.contourOfLabelsTask = new BinaryContour();
            
            // Task to grayToGrayParallel
            this.parallelGrayToGray = new ParallelTaskManager<GrayToGray>(numberOfTaskColumns, numberOfTaskLines, this.fullWidth, this.repeatHeight);
            this.parallelGrayToGray.Tasks.ForEach(x =>
            {
                x.CheckTargetPixelForBackground = true;
                x.GrayValuesToCheck = new List<byte> { 0 };
                x.GrayValuesToSet = new List<byte> { ZoneProcessingSettings.PixelMapOverlayTransparency };
            });
            
            // Task to overlay the color map in drawing
            this.drawOverlayTask = new OverlayFromThreshold(new[] {ZoneProcessingSettings.MatrixColor, ZoneProcessingSettings.SecondaryZoneColor, ZoneProcessingSettings.MaskColor, ZoneProcessingSettings.AllZonesSelectedColor}, ZoneProcessingSettings.PixelMapOverlayTransparency, 0.5);

            // Task to color areas of disabled lanes in contour image
            this.parallelRectanglesToGray = new ParallelTaskManager<RectanglesToGray>(numberOfTaskColumns, numberOfTaskLines, this.fullWidth, this.repeatHeight);
            this.rectanglesToColorTask = new RectanglesToColor();
            this.parallelUserDrawnZonesToAllZonesSelected = new ParallelTaskManager<ColorToColor>(3, 3, this.fullWidth, this.repeatHeight);
            
            parallelUserDrawnZonesToAllZonesSelected.Tasks.ForEach(x =>
            {
                x.AssignOperator = new AssignEqualsUint();
                x.ColorsToCheck = zoneColorsPixelMap;
                x.ColorsToSet = zoneColorsMatrix3;
                x.TargetImageSize = new Size(fullWidth, this.repeatHeight);
            });
            
            // Initialize the parallel tasks for copying matrix and secondary zones into the inspection zone buffer
            paralleCopyMatrixAndSecondaryZonesToInspectionBuffer = new ParallelTaskManager<ColorToColor>(3, 3, this.fullWidth / InspectionSettings.SubsamplingHorizontal, (this.repeatHeight / InspectionSettings.SubsamplingVertical));
            paralleCopyMatrixAndSecondaryZonesToInspectionBuffer.Tasks.ForEach(x =>
            {
                x.AssignOperator = new AssignEqualsUintKeepBlue();
                x.ColorsToCheck = zoneColorsMatrixAndSecondary;
                x.ColorsToSet = zoneColorsMatrixAndSecondaryInspectionZoneBuffer;
                x.TargetImageSize = new Size(fullWidth / InspectionSettings.SubsamplingHorizontal, (this.repeatHeight / InspectionSettings.SubsamplingVertical));
            });
            
            // Initialize the parallel tasks for clearing mask in inspection zones tracking buffer 
            paralleClearMaskInInspectionBuffer = new ParallelTaskManager<ColorToColor>(3, 3, this.fullWidth / InspectionSettings.SubsamplingHorizontal, (this.repeatHeight / InspectionSettings.SubsamplingVertical));
            paralleClearMaskInInspectionBuffer.Tasks.ForEach(x =>
            {
                x.AssignOperator = new AssignEqualsUint();
                x.ColorsToCheck = zoneColorsMaskOnly;
                x.ColorsToSet = zoneColorsMaskOnlyInspectionZoneBuffer;
                x.TargetImageSize = new Size(fullWidth / InspectionSettings.SubsamplingHorizontal, (this.repeatHeight / InspectionSettings.SubsamplingVertical));
            });
            
            // Task to clear matrix and secondary zones at current repeat in the ZoneMap used for teh screen display
            parallelClearMatrixAndSecondaryInZoneMap = new ParallelTaskManager<ColorReplace>(3, 3, this.fullWidth, this.repeatHeight);
            parallelClearMatrixAndSecondaryInZoneMap.Tasks.ForEach(x =>
            {
                x.AddColor(DrawPenCommand.PenColorMatrix, System.Drawing.Color.White);
                x.AddColor(DrawPenCommand.PenColorSecondary, System.Drawing.Color.White);
            });

            #endregion
        }

        /// <summary>
        /// A size change re-validates the zone map and re-creates the label image. Without one, the
        /// label image is re-created only when it is missing or has another height, and otherwise
        /// just cleared to 255.
        /// </summary>
        private void InitializeBuffers(bool sizeHasChanged)
        {
            var imageLinesInUse = this.repeatHeight;
            var createNewImage = false;

            if (sizeHasChanged)
            {
                this.VerifyZoneBuffer();
                if (this.cclLabelImage32bpp != null)
                    this.cclLabelImage32bpp.Dispose();
                createNewImage = true;
            }
            else if (this.cclLabelImage32bpp == null || this.cclLabelImage32bpp.Height != imageLinesInUse)
            {
                createNewImage = true;
            }
            else
            {
                this.cclLabelImage32bpp.Clear(255); // ClearMemory
            }

            if (createNewImage)
                this.cclLabelImage32bpp = new Image(this.fullWidth, imageLinesInUse, false, "cclLabelImage", false, true);

            // Setup buffers for extrapolated edges and drawn contour for further processing
            this.edgeByteBuffer = new ByteImageBuffer(tsMemory.Instance.mZoneEditingEdgesByteBuffer, imageLinesInUse);
            this.contourByteBuffer = new ByteImageBuffer(tsMemory.Instance.mZoneEditingContourByteBuffer, imageLinesInUse);
            this.contourByteBuffer.Clear(255); // ClearMemory
            
            // Setup buffers for extrapolated labels and inverted drawn contour for further processing
            this.extractedLabelsByteBuffer = new ByteImageBuffer(tsMemory.Instance.mZoneEditingExtractedLabelByteBuffer, imageLinesInUse);

            // Setup buffers for MagicWand shape calculation and preparation
            this.magicWandByteBuffer = new ByteImageBuffer(tsMemory.Instance.mZoneEditingMagicWandByteBuffer, imageLinesInUse);
            this.magicWandPostProcessingByteBuffer = new ByteImageBuffer(tsMemory.Instance.mZoneEditingMagicWandPostProcessingByteBuffer, imageLinesInUse);
            this.magicWandFloodBoundsByteBuffer = new ByteImageBuffer(tsMemory.Instance.mZoneEditingMagicWandFloodBoundsByteBuffer, imageLinesInUse);
            this.magicWandByteBuffer.Clear(255); // Set to white to allow flood fill to resume
        }
        #endregion
        #region Zone data to inspection buffer

        /// <summary>
        /// Copies the matrix and secondary zones of the zone map into the inspection buffer, clears the mask zones and
        /// masks the variable data areas.
        /// </summary>
        /// <param name="inspectionBuffer"></param>
        /// <param name="info"></param>
        /// <param name="repeatSettings"></param>
        public void CopyZonesToInspectionBuffer(ExclusiveNativeBuffer inspectionBuffer, IReferenceRepeatInfo info, IRepeatSettings repeatSettings)
        {
            // Throws for a missing buffer or empty reference info. It then re-initialises from the
            // reference selection, so the repeat and buffers match before zone data is copied.
            if (inspectionBuffer == null)
                throw new ArgumentNullException("inspectionBuffer");

            if (info.IsEmpty)
                throw new ArgumentException("Reference image required", "info");

            var inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;
            this.UpdateSingleRepeat(info.CurrentSelection);

            ExclusiveNativeBuffer zoneBuffer;
            // With subsampling, the zone map is first downsampled into a temporary buffer of the
            // inspection buffer's width and rows, 4 bytes per pixel. Without subsampling the zone
            // map is used directly.
            if (inspectionSettings.SubsamplingIsEnabled)
            {
                zoneBuffer = new ExclusiveNativeBuffer("CopyZonesToInspectionBuffer", inspectionBuffer.Width, inspectionBuffer.RowsInUse, 4, false, false, true);
                ExclusiveNativeBuffer.CloneData(ZoneMapService.ZonePixelMap, zoneBuffer, inspectionSettings.SubsamplingHorizontal, inspectionSettings.SubsamplingVertical);
                m_debugImageSaver.SaveFromBuffer(zoneBuffer, "CopyZonesToInspectionBuffer_zoneBuffer_downsampled.bmp");
            }
            else
            {
                zoneBuffer = ZoneMapService.ZonePixelMap;
            }

            m_debugImageSaver.SaveFromBuffer(zoneBuffer, "CopyZonesToInspectionBuffer_zoneBuffer_#0.bmp");
            m_debugImageSaver.SaveFromBuffer(inspectionBuffer, "CopyZonesToInspectionBuffer_inspectionBuffer_#0.bmp");

            paralleCopyMatrixAndSecondaryZonesToInspectionBuffer.Tasks.ForEach(x => x.TargetImageOffset = Point.Empty);
            // Matrix and secondary zones are copied with the keep-blue operator, then mask zones
            // are written with the plain equals operator. Both passes read the same zone buffer
            // and write into the inspection buffer from offset 0.
            this.TraceResult(paralleCopyMatrixAndSecondaryZonesToInspectionBuffer.Process(zoneBuffer.MemoryPtr, inspectionBuffer.MemoryPtr, zoneBuffer.Stride, zoneBuffer.Width, zoneBuffer.RowsInUse));

            m_debugImageSaver.SaveFromBuffer(zoneBuffer, "CopyZonesToInspectionBuffer_zoneBuffer_#1.bmp");
            m_debugImageSaver.SaveFromBuffer(inspectionBuffer, "CopyZonesToInspectionBuffer_inspectionBuffer_#1.bmp");

            paralleClearMaskInInspectionBuffer.Tasks.ForEach(x => x.TargetImageOffset = Point.Empty);
            this.TraceResult(paralleClearMaskInInspectionBuffer.Process(zoneBuffer.MemoryPtr, inspectionBuffer.MemoryPtr, zoneBuffer.Stride, zoneBuffer.Width, zoneBuffer.RowsInUse));

            // Barcode and number recognition areas are filled black last, after both zone copies.
            this.MaskVariableDataRectangles(inspectionBuffer, info.ColumnsInUse, info.RowsInUse, repeatSettings);

            m_debugImageSaver.SaveFromBuffer(zoneBuffer, "CopyZonesToInspectionBuffer_zoneBuffer_#2.bmp");
            m_debugImageSaver.SaveFromBuffer(inspectionBuffer, "CopyZonesToInspectionBuffer_inspectionBuffer_#2.bmp");

            // Only the temporary downsampled buffer is disposed; the service's zone map is never
            // disposed here.
            if (inspectionSettings.SubsamplingIsEnabled)
            {
                Termination.SafeDispose(ref zoneBuffer);
            }
        }

        private void MaskVariableDataRectangles(ExclusiveNativeBuffer inspectionBuffer, int referenceWidth, int referenceHeight, IRepeatSettings repeatSettings)
        {
            if (inspectionBuffer == null)
                throw new ArgumentNullException("inspectionBuffer");

            // Nothing is drawn when no barcode or number recognition zones are configured.
            var variableDataRectangles = GetCorrectedVDPRectangles(referenceWidth, referenceHeight, repeatSettings);
            if (variableDataRectangles.Count == 0)
                return;

            // The inspection buffer memory is used as an image of its used columns and rows, so
            // the rectangles are drawn straight into it.
            var inspectionZoneImage = new Image(inspectionBuffer.MemoryPtr, inspectionBuffer.ColumnsInUse, inspectionBuffer.RowsInUse, false, "tempImageFromBuffer");
            variableDataRectangles.ForEach(r => inspectionZoneImage.FillRectangle(Brushes.Black, r));
        }

        /// <summary>
        /// Collects the barcode and number recognition zone rectangles and rotates them by 180°
        /// within the reference size when the live image is rotated. It then divides X and width by
        /// the horizontal factor, and Y and height by the vertical factor. Example: (200, 50, 100,
        /// 40) with both factors 2 gives (100, 25, 50, 20).
        /// </summary>
        private static List<Rectangle> GetCorrectedVDPRectangles(int referenceWidth, int referenceHeight, IRepeatSettings repeatSettings)
        {
            var rotateLiveImage = (repeatSettings[SettingsType.WebViewing] as IWebViewingUserSettings).RotateLiveImage;
            var inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;

            IEnumerable<Rectangle> zoneRectangles = BarcodeZoneSettings.Zones.Select(z => z.ZoneRectangle.ToGdiRectangle())
                .Concat(NumberRecognitionZoneSettings.Zones.Select(z => z.ZoneRectangle.ToGdiRectangle()));

            if (rotateLiveImage)
            {
                zoneRectangles = zoneRectangles.Select(r => r.RotateInImage180(referenceWidth, referenceHeight));
            }

            var result = new List<Rectangle>();
            if (inspectionSettings.SubsamplingHorizontal != 1)
            {
                zoneRectangles.ToList().ForEach(r => result.Add(new Rectangle(r.Left / inspectionSettings.SubsamplingHorizontal, r.Top, r.Width / inspectionSettings.SubsamplingHorizontal, r.Height)));
            }
            else
            {
                result = zoneRectangles.ToList();
            }

            if (inspectionSettings.SubsamplingVertical != 1)
            {
                var horizontallyCorrected = result;
                result = new List<Rectangle>();
                horizontallyCorrected.ForEach(r => result.Add(new Rectangle(r.Left, r.Top / inspectionSettings.SubsamplingVertical, r.Width, r.Height / inspectionSettings.SubsamplingVertical)));
            }

            return result;
        }

        /// <summary>
        /// Sets the contour buffer back to 255 and clears the label buffer. Each step is skipped
        /// while its buffer does not exist yet.
        /// </summary>
        public void ResetAutoMatrixData()
        {
            this.contourByteBuffer?.Clear(255);
            this.extractedLabelsByteBuffer?.Clear();
        }

        #endregion
        #region Structures for buffer operations

        /// <summary>
        /// Shared temporary buffer from tsMemory. PreProcessImages writes the smoothed gray image
        /// into it.
        /// </summary>
        private static ExclusiveNativeBuffer TempBuffer1
        {
            get { return tsMemory.Instance.mZoneDataTempBuffer1; }
        }

        #endregion
        #region Preprocessing of reference data

        /// <summary>
        /// Builds the edge image that ExtractLabels thresholds: colour to gray into the contour
        /// buffer, mean smoothing into TempBuffer1, then Sobel edges into edgeByteBuffer. The
        /// contour buffer serves only as scratch space here; ExtractLabels overwrites it later.
        /// </summary>
        private void PreProcessImages()
        {
            // Pre-process image
            var singleRepeatBitmapImageData = this.SingleRepeatImage.Lock();
            m_debugImageSaver.SaveFromImage(this.SingleRepeatImage, $"PreProcessImages.Reference_init.bmp");
            var smoothingActivated = true;
            var initialBuffer = TempBuffer1;
            // The temporary buffer is limited to the current repeat size. The passes below use the
            // contour buffer's stride for it as well.
            initialBuffer.RowsInUse = this.repeatHeight;
            initialBuffer.ColumnsInUse = this.fullWidth;

            // Explanation: When using color to gray converzion we have 4 color components (rgb +1 for color contribution)
            // and when smoothing we want to run the smoothing for the rgb-channels only and before edge detection we want
            // to convert the bgr channels to a gray scale value (by applying the color component to the "intermediate smoothed" rgb channels). This way we get an intuitive gray scale result.
            this.parallelColorToGrayConversion.Process(singleRepeatBitmapImageData.Scan0, this.contourByteBuffer.MemoryPtr, this.contourByteBuffer.Stride, this.contourByteBuffer.Width, this.repeatHeight);
            m_debugImageSaver.SaveFromBuffer(this.contourByteBuffer.Buffer, "PreProcessImages.ImageToGray.bmp", true);            
            if (smoothingActivated)
            {
                this.parallelSmoothImage.Process(this.contourByteBuffer.MemoryPtr, initialBuffer.MemoryPtr, this.contourByteBuffer.Stride, this.contourByteBuffer.Width, this.repeatHeight);
                m_debugImageSaver.SaveFromBuffer(this.contourByteBuffer.Buffer, "PreProcessImages.GrayScaleSmoothed.bmp", true);
            }

            // Edges come from the smoothed buffer when smoothing is on, otherwise straight from
            // the gray image.
            this.parallelFindEdges.Process(smoothingActivated ? initialBuffer.MemoryPtr : this.contourByteBuffer.MemoryPtr, this.edgeByteBuffer.MemoryPtr, this.contourByteBuffer.Stride, this.contourByteBuffer.Width, this.repeatHeight);
            m_debugImageSaver.SaveFromBuffer(this.edgeByteBuffer.Buffer, "PreProcessImages.EdgesGray.bmp", true);

            this.SingleRepeatImage.Unlock(singleRepeatBitmapImageData);
        }
        #endregion

        #region Debug image rendering

        private static bool DoSaveDebugImages
        {
            get
            {
                // Debug images are saved when the inspection settings ask for them or the
                // SaveZoneEditingDebugImageFiles command-line switch is set.
                return InspectionSettings.GenerateDebugImages || (Arguments.Instance["SaveZoneEditingDebugImageFiles"].IsSet);
            }
        }

        public void DebugSaveImageFromBuffer(ExclusiveNativeBuffer buffer, string filename, bool asGray = false, bool  useInspectionZoneEvaluation = false)
        {
            // Passes through to the debug saver, so files land in the zone processing debug folder
            // and depend on the saver's debug switch.
            m_debugImageSaver.SaveFromBuffer(buffer, filename, asGray, useInspectionZoneEvaluation);
        }

        public void DebugSaveImageFromCompressedBuffer(ExclusiveNativeBuffer buffer, string filename, bool useInspectionZoneEvaluation = false)
        {
            m_debugImageSaver.SaveFromCompressedBuffer(buffer, filename, useInspectionZoneEvaluation);
        }

        #endregion
    }
}

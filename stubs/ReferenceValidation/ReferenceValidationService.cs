// Stand-in for the comparison of the camera reference against the job's PDF files (the PDF
// rasterizer and the comparison are not in the first commit, and nothing calls ValidateImage).
// It keeps the PDF and die-cut names, takes the camera reference, but compares nothing: no PDF
// could be used, so the reference never counts as compared against the PDF. Nothing calls
// CreateMask either: it makes no mask.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;
using TubeContracts.Imaging;

namespace JalbeNix.ReferenceValidation
{
    public class ReferenceValidationService : IReferenceValidationService
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public ReferenceValidationService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.ReferenceValidation;

        public bool Initialized { get; private set; }

        public void Initialize()
        {
            Initialized = true;
        }

        /// <summary>
        /// Not raised: nothing is compared here.
        /// </summary>
        public event Action ReferenceValidated = () => { };

        /// <summary>
        /// Takes the camera reference; no PDF can be rendered to compare it with, so every PDF file
        /// counts as broken and the reference stays not compared.
        /// </summary>
        public void ValidateImage(Bitmap image, double imageHeightMM)
        {
            CameraReference = new Brilato.Core.ImageProcessing.Image(image, "CameraReference");
            BrokenPdfFiles = PdfFiles ?? new string[0];
            log.Warn("Reference ({0} mm high) not compared: no PDF rasterizer here for {1}", imageHeightMM, string.Join(", ", BrokenPdfFiles));
        }

        public void ReviewValidatedView()
        {
        }

        /// <summary>
        /// Not made here: nothing calls it.
        /// </summary>
        public bool CreateMask(Bitmap reference, ZoneType currentZoneType, Dictionary<ZoneType, Color> zoneToColorMapping)
        {
            throw new NotSupportedException("This stand-in makes no zone masks.");
        }

        /// <summary>
        /// Null: nothing is compared.
        /// </summary>
        public IImage ValidatedView => null;

        public IImage CameraReference { get; private set; }

        /// <summary>
        /// Null: no PDF is rendered.
        /// </summary>
        public IImage PdfReference => null;

        /// <summary>
        /// Null: no mask is made.
        /// </summary>
        public IImage Mask => null;

        public IEnumerable<IVDPRegion> VDPRegions => Enumerable.Empty<IVDPRegion>();

        public string[] PdfFiles { get; set; }

        public string DieCut { get; set; }

        public string[] BrokenPdfFiles { get; private set; } = new string[0];

        public void Clear()
        {
            CameraReference = null;
            PdfFiles = null;
            DieCut = null;
            BrokenPdfFiles = new string[0];
        }

        public bool FileOpenButtonVisible { get; set; }

        public bool ReferenceImageComparedAgainstPDF => false;
    }
}

// Stand-in for the comparison of the camera reference against the job's PDF files (the PDF
// rasterizer and the comparison are not in the first commit, and nothing calls ValidateImage).
// It keeps the PDF and die-cut names, takes the camera reference, but compares nothing: no PDF
// could be used, so the reference never counts as compared against the PDF. Zone masks
// (CreateMask) are made for real from the zone colours painted into a reference.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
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
        /// Mask: white where the reference has the colour of the zone type, black elsewhere (alpha
        /// ignored). False, and no new mask, when the zone type has no colour; false also when no
        /// pixel has it.
        /// </summary>
        public unsafe bool CreateMask(Bitmap reference, ZoneType currentZoneType, Dictionary<ZoneType, Color> zoneToColorMapping)
        {
            if (!zoneToColorMapping.TryGetValue(currentZoneType, out var color))
            {
                return false;
            }
            int rgb = color.ToArgb() & 0xFFFFFF;
            var rect = new Rectangle(0, 0, reference.Width, reference.Height);
            var mask = new Bitmap(reference.Width, reference.Height, PixelFormat.Format32bppArgb);
            var source = reference.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var target = mask.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            bool found = false;
            for (int y = 0; y < rect.Height; y++)
            {
                int* s = (int*)(source.Scan0 + y * source.Stride);
                int* t = (int*)(target.Scan0 + y * target.Stride);
                for (int x = 0; x < rect.Width; x++)
                {
                    bool inZone = (s[x] & 0xFFFFFF) == rgb;
                    t[x] = inZone ? unchecked((int)0xFFFFFFFF) : unchecked((int)0xFF000000);
                    found |= inZone;
                }
            }
            reference.UnlockBits(source);
            mask.UnlockBits(target);
            Mask = new Brilato.Core.ImageProcessing.Image(mask, currentZoneType + "Mask");
            return found;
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

        public IImage Mask { get; private set; }

        public IEnumerable<IVDPRegion> VDPRegions => Enumerable.Empty<IVDPRegion>();

        public string[] PdfFiles { get; set; }

        public string DieCut { get; set; }

        public string[] BrokenPdfFiles { get; private set; } = new string[0];

        public void Clear()
        {
            CameraReference = null;
            Mask = null;
            PdfFiles = null;
            DieCut = null;
            BrokenPdfFiles = new string[0];
        }

        public bool FileOpenButtonVisible { get; set; }

        public bool ReferenceImageComparedAgainstPDF => false;
    }
}

/*
 * Validates a camera reference against PDF sources: it builds a zone mask, exposes the validated
 * view, the references, the mask and the VDP regions, and reports PDF files that could not be
 * used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TubeContracts;
using TubeContracts.Enums;
using TubeContracts.Imaging;
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry
{
    public interface IReferenceValidationService : IInitializableService
    {
        event Action ReferenceValidated;

        void ValidateImage(Bitmap image, double imageHeightMM);

        void ReviewValidatedView();

        /// <summary>
        /// The dictionary supplies one colour per zone type; the result reports success as bool.
        /// </summary>
        bool CreateMask(Bitmap reference, ZoneType currentZoneType, Dictionary<ZoneType, Color> zoneToColorMapping);

        IImage ValidatedView { get; }

        IImage CameraReference { get; }

        IImage PdfReference { get; }

        IImage Mask { get; }

        IEnumerable<IVDPRegion> VDPRegions { get; }

        /// <summary>
        /// PdfFiles and DieCut are settable inputs, while BrokenPdfFiles is only read back.
        /// </summary>
        string[] PdfFiles { get; set; }

        string DieCut { get; set; }

        string[] BrokenPdfFiles { get; }

        /// <summary>
        /// Clear is separate from the settable inputs; nothing here ties it to an order of calls.
        /// </summary>
        void Clear();

        bool FileOpenButtonVisible { get; set; }

        bool ReferenceImageComparedAgainstPDF { get; }
    }
}

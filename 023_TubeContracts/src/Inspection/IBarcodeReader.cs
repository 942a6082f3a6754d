/*
 * Barcode reader abstraction. Callers set the type, grading, quiet-zone check, timeout, speed,
 * polarity and rotation, and describe a raw image buffer. They then detect or process into a
 * result, and call Release at the end.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using TubeContracts.Enums;




namespace TubeContracts.Inspection
{
    //This interface is used for the barcode reader abstraction layer.

    public interface IBarcodeReader
    {
        string BarcodeType { get; set; }
        bool IsGradingEnabled { get; set; }

        bool CheckQuietZone { get; set; }

        int ReadTimeout_ms { get; set; }

        BarcodeDetectionSpeed DetectionSpeed { get; set; }

        bool IsForegroundDarkOnBright { get; set; }

        double RotationDegrees { get; set; }

        BarcodeGradingResultsReportingMethod GradingResultsReportingMethod { get; set; }


        /// <summary>
        /// The stride is the byte length of one image row, which may exceed the width times the
        /// bytes per pixel because of row padding.
        /// </summary>
        void SetDecodingImageInfo(int width, int height, int stride, IntPtr imgPtr);

        /// <summary>
        /// Because the result is passed by ref, the implementation may replace the caller's
        /// instance rather than only fill it in.
        /// </summary>
        bool DetectSetBarcodeInfo(ref IBarcodeInspectionResult result);
       
        void Process(ref IBarcodeInspectionResult result);

        void Release();
    }
}

using System;
using System.Diagnostics.CodeAnalysis;
using TubeContracts.Enums;
using System.Drawing;

namespace TubeContracts.Inspection
{
    /// <summary>
    /// Character recognition engine. It is configured through its properties and run on an image
    /// handed over as a raw pointer.
    /// </summary>
    public interface INumberRecognition
    {
        //FontName
        string Font { get; set; }

        //Fontsize
        int FontSize { get; set; }

        /// <summary>
        /// This property defines which characters should be used during the character recognition process.
        /// If you specify a character set, characters occuring in an image, which are not specified in the recogntion character set, 
        /// are not known during the recognition process.
        /// </summary>
        string FontCharacters { get; set; }

        /// <summary>
        /// The limit on recognition time, in milliseconds.
        /// </summary>
        int ReadTimeout_ms { get; set; }

        //Method is used for speed and robustness parameters
        NumberRecognitionSpeed RecognitionSpeed { get; set; }

        bool IsForegroundDarkOnBright { get; set; }

        double RotationDegrees { get; set; }

        /// <summary>
        /// The buffer is owned by the caller. isLiveImageRotated tells the engine the image is
        /// already rotated, so RotationDegrees is not applied twice.
        /// </summary>
        void SetDecodingImageInfo(int width, int height, int stride, IntPtr imgPtr, bool isLiveImageRotated);

        void Process(ref INumberRecognitionResult result);

        /// <summary>
        /// Tries font sizes around defaultFontSz, which is 20 by default. With minAcceptScore at
        /// 0.0 any score is accepted.
        /// </summary>
        void ProcessAndInitilize(ref INumberRecognitionResult result, int defaultFontSz = 20, double minAcceptScore = 0.0);

        /// <summary>
        /// Draws onto the buffer at imgPtr, so that buffer has to be writable and of the size
        /// given.
        /// </summary>
        void DrawString(IntPtr imgPtr, int width, int height, Color color);
        void Release();

        /// <summary>
        /// The score of the last recognition.
        /// </summary>
        double Score { get; }

        //unit [pixel]
        double StringScale { get; }

        //unit [pixel]
        double StringAspectRatio { get; }

        //unitless
        double StringAspectRatioMinFactor { get; set; }

        //unitless
        double StringAspectRatioMaxFactor { get; set; }

        //unit [pixel]
        int StringSizeMin { get; set; }

        //unit [pixel]
        int StringSizeMax { get; set; }

        /// <summary>
        /// Has the same defaults as ProcessAndInitilize and stores the size it finds on the engine.
        /// </summary>
        void FindSetBestFontSize(ref INumberRecognitionResult result, int defaultFontSz = 20, double minAcceptScore = 0.0);
    }
}

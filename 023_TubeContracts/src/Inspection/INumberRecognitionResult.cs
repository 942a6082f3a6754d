using System.Drawing;
using TubeContracts.Enums;

namespace TubeContracts.Inspection
{
    /// <summary>
    /// Interface containing all data of a character recognition result.
    /// </summary>
    public interface INumberRecognitionResult : IInspectionResult
    {
        //The recognized symbols as string
        string Data { get; set; }

        /// <summary>
        /// Hides the base DefectCode with a type specific to recognition.
        /// </summary>
        new NumberRecognitionErrorId DefectCode { get; set; }

        //The Bounding Box which contains the recognized symbols
        Rectangle InspectedRect { get; set; }

        /// <summary>
        /// Copies every field from source.
        /// </summary>
        void Assign(INumberRecognitionResult source);
    }
}

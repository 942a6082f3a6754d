using System;
using System.Linq;


namespace TubeContracts.Inspection
{
    /// <summary>
    /// Base interface for data that can be viewed on screen. 
    /// Each component should implement this and preferably inherit from the correct sub-class (InspectionResult for variable data, MeasurementResult for the distance measurement results, etc.)
    /// </summary>
    public interface IViewableInspectionResult
    {
        /// <summary>
        /// The ID of the signal
        /// </summary>
        int ID { get; set; }

        /// <summary>
        /// Checks whether the given data can be shown on the screen.
        /// </summary>
        /// <returns>Returns a bool value if the data contains any information or is empty.</returns>
        bool IsEmpty { get; }

        /// <summary>
        /// Contains the data of a report's zone repeat.
        /// </summary>
        int Repeat { get; set; }

        /// <summary>
        /// The roll the result was taken on.
        /// </summary>
        IRollTicketInfo RollTicket { get; set; }

        /// <summary>
        /// This value contains information about the zone, if it failed or if all went ok.
        /// </summary>
        bool IsDefect { get; }

        /// <summary>
        /// Raw flags; they can be read as InspectionDefectType, which converts with ToSignalTypes.
        /// </summary>
        uint DefectType { get; set; }

        /// <summary>
        /// This string value is the signal information containing image, data and failure code
        /// </summary>
        string Data { get; }

        /// <summary>
        /// The result of checking against the linked database.
        /// </summary>
        VDPAddResult DatabaseResult { get; set; }

        /// <summary>
        /// This method resets all values of an IViewableInspectionResult
        /// </summary>
        void Clear();

        /// <summary>
        /// Copies all properties of the class
        /// </summary>
        /// <param name="source">Object implementing IViewableInspectionResult to be copied</param>
        void Assign(IViewableInspectionResult source);
    }
}

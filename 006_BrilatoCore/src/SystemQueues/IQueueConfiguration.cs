using System;

namespace Brilato.Core.SystemQueues
{
    /// <summary>
    /// Previous and current data line and registration values are passed together so the handler
    /// can use both.
    /// </summary>
    public delegate void InsertSignalDelegate(Int64 aCurrentCameraPosition, Int64 aPosIndex, Int64 dataLinePrev, Int32 RegXPrev, Int64 dataLine, Int32 RegX, Int32 RegY, double RegQuality, Int32 repeatID, bool isSkippable);

    /// <summary>
    /// Elements to distinguish the source of position related information.
    /// </summary>
    public enum EntrySource
    {
        /// <summary>
        /// Value depends on which kind of inspection is be run.
        /// </summary>
        Inspection,

        /// <summary>
        /// Position information from measurement.
        /// </summary>
        Measurement,

        /// <summary>
        /// Value depends on the current state of the workflow check for position update.
        /// </summary>
        Workflow
    };
}

/*
 * Read-mostly view of one detected defect: its inspection result, its registered repeat and its
 * line positions. It also carries flags for the ring buffer, skipping and removal that callers
 * set.
 */
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.PdfReport;

namespace JalbeNix.ServiceRegistry
{
    public interface IDefect
    {
        IInspectionResult InspectionResult { get; }

        IRegisteredRepeat RegisteredRepeat { get; }

        int RepeatID { get; }

        long ProcessedLines { get; }

        long SignalLine { get; }

        bool Rewound { get; }

        bool InRingbuffer { get; set; }

        bool Skipped { get; set; }

        InspectionDefectType InspectionDefectType { get; set; }

        bool Remove { get; set; }

        /// <summary>
        /// Rewound has no setter, so through this interface the rewound state changes only via this
        /// call, which takes a camera signal line.
        /// </summary>
        void SetRewound(long cameraSignalLine);
    }
}

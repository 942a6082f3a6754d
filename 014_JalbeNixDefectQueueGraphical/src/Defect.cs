using TubeContracts.Inspection;

namespace JalbeNix.DefectQueue
{
    /// <summary>
    /// A defect in the defect queue: the inspected repeat that had a defect, with its inspection
    /// result. It stands on the web at the repeat's signal line.
    /// </summary>
    public class Defect : IDefect
    {
        public Defect(RegisteredRepeat repeat, InspectionResult result)
        {
            RegisteredRepeat = repeat;
            InspectionResult = result;
            InspectionDefectType = result.DefectType;
            InRingbuffer = true;
        }

        public InspectionResult InspectionResult { get; }

        public RegisteredRepeat RegisteredRepeat { get; }

        public InspectionDefectType InspectionDefectType { get; set; }

        public int RepeatID => RegisteredRepeat.RepeatIndex;

        public long ProcessedLines => RegisteredRepeat.Line;

        public long SignalLine => RegisteredRepeat.SignalLine;

        public bool Rewound { get; private set; }

        public bool InRingbuffer { get; set; }

        public bool Skipped { get; set; }

        public bool Remove { get; set; }

        /// <summary>
        /// The web has been wound back behind the defect when the camera's signal line is before
        /// the defect's. It stays rewound: the queue drops it once the web has passed it again.
        /// </summary>
        public void SetRewound(long cameraSignalLine)
        {
            if (cameraSignalLine < SignalLine)
            {
                Rewound = true;
            }
        }
    }
}

using System.Drawing;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.VariableData;

namespace JalbeNix.InspectionFeatureLogic.Logic
{
    /// <summary>
    /// The result of one feature zone on one repeat: what was read there and whether it is a defect,
    /// as the defect file, the roll map and the VDP validation take it.
    /// </summary>
    public abstract class FeatureZoneResult : IViewableVariableDataInspectionResult, System.ICloneable
    {
        public int ID { get; set; }
        public int Repeat { get; set; }
        public IRollTicketInfo RollTicket { get; set; }
        public virtual string Data { get; set; }
        public Rectangle InspectedRect { get; set; }
        public VDPAddResult DatabaseResult { get; set; } = VDPAddResult.GoodFirst;
        public LaneImageMask LaneMask { get; set; }
        public string GradingResult { get; set; }

        /// <summary>
        /// The zone could not be inspected (outside the image, nothing taught).
        /// </summary>
        public bool Error { get; set; }

        public bool Inspected => true;
        public bool HasError => Error;
        public bool IsEmpty => string.IsNullOrEmpty(Data) && !Error;

        /// <summary>
        /// The zone's own check failed (colour, read) or the VDP validation did not pass the read.
        /// </summary>
        public bool IsDefect => Error || ZoneFailed || DatabaseResult != VDPAddResult.GoodFirst;

        protected abstract bool ZoneFailed { get; }

        public abstract InspectionDefectType InspectionDefectType { get; }

        public InspectionDefectType DefectType => IsDefect ? InspectionDefectType : InspectionDefectType.NoDefect;

        uint IViewableInspectionResult.DefectType { get => (uint)DefectType; set { } }

        public virtual void Clear()
        {
            Data = null;
            Error = false;
            DatabaseResult = VDPAddResult.GoodFirst;
        }

        public void Assign(IViewableInspectionResult source)
        {
            var other = (FeatureZoneResult)source;
            ID = other.ID;
            Repeat = other.Repeat;
            RollTicket = other.RollTicket;
            Data = other.Data;
            InspectedRect = other.InspectedRect;
            DatabaseResult = other.DatabaseResult;
            LaneMask = other.LaneMask;
            GradingResult = other.GradingResult;
            Error = other.Error;
        }

        public object Clone() => MemberwiseClone();
    }
}

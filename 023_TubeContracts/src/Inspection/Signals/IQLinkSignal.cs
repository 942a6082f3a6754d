using TubeContracts.Enums;

namespace TubeContracts.Inspection.Signals
{
    /// <summary>
    /// A signal the rewinder gets for a recorded defect or waste range.
    /// </summary>
    public interface IQLinkSignal
    {
        int Repeat { get; }
        uint LaneMask { get; }
        SignalTypes SignalType { get; }
        bool Set { get; set; }
        bool Skipped { get; set; }
    }
}

namespace TubeContracts.Inspection.Signals
{
    /// <summary>
    /// A signal the rewinder gets for a recorded defect or waste range.
    /// </summary>
    public interface IQLinkSignal
    {
    }
}

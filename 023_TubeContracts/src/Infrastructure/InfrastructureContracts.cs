namespace TubeContracts.Infrastructure
{
    /// <summary>
    /// State of a lane measurement.
    /// </summary>
    public enum LaneServiceState
    {
        Idle,
        Ready,
        InProcess,
        Done,
        Canceled,
    }

    /// <summary>
    /// An object that can write itself to the log.
    /// </summary>
    public interface ILogable
    {
    }
}

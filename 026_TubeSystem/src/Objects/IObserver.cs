namespace TubeSystem.Objects
{
    /// <summary>
    /// Receives the messages the remote objects' cache hands on.
    /// </summary>
    public interface IObserver
    {
        void Notify(string message);
    }
}

namespace Brilato.Core
{
    /// <summary>
    /// The missed triggers of the registration and the main window; both only create it (they
    /// count missed triggers through CamLineCounters.HasMissedTriggers), so it has no members.
    /// </summary>
    public class MissedTriggerList
    {
    }
}

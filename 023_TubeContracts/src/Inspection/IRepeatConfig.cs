namespace TubeContracts.Inspection
{
    /// <summary>
    /// Repeat geometry of a roll (lanes, repeat height, images per lane).
    /// </summary>
    public interface IRepeatConfig
    {
    }
}

namespace TubeContracts.Enums
{
    /// <summary>
    /// The direction in which the roll map draws the web.
    /// </summary>
    public enum RollDirection
    {
        LeftRight
    }
}

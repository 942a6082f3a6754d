namespace JalbeNix.RollMap
{
    /// <summary>
    /// What a close request does to the roll-map window. Only Close (the default) lets it close;
    /// otherwise it stays and is drawn as an icon.
    /// </summary>
    public enum CloseAction
    {
        Close = 0,
        DrawIconized = 1,
    }
}

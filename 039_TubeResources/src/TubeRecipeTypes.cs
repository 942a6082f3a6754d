namespace TubeResources
{
    /// <summary>
    /// Names of the preset recipes the inspection settings are created with.
    /// </summary>
    public enum TubeRecipeTypes
    {
        SMALL,
        MEDIUM,
        LARGE
    }
}

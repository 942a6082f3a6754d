namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// The group an older-style settings object is listed under.
    /// </summary>
    public enum Settingsgroup
    {
        System,
        Services,
        Production,
        InspectionSetup
    }
}

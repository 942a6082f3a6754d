namespace TubeSystem.StateManager.Production
{
    /// <summary>
    /// Undefined is the default value of 0.
    /// </summary>
    public enum ProductionStateId
    {
        Undefined,
        MakeReady,
        InProduction,
        NoWorkflow,

        /// <summary>
        /// The name the VDP database service uses for the start of production, when
        /// it loads the databases set to load on production start.
        /// </summary>
        Loaded = InProduction,
    }
}

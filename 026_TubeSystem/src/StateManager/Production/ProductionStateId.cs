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
    }
}

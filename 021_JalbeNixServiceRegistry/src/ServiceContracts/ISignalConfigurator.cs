namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    /// <summary>
    /// Builds the signal output strategies from the I/O control and placement settings.
    /// </summary>
    public interface ISignalConfigurator : IInitializableService
    {
        void ReconfigureOutputs();
    }
}

namespace TubeContracts.QLink.Production
{
    /// <summary>
    /// A state of the production state machine.
    /// </summary>
    public interface IProductionState
    {
    }
}

namespace TubeContracts.Configuration.EagleView
{
    /// <summary>
    /// The configuration of the stepper motor that moves the traversing (EagleView) camera; the
    /// camera thread is built with it.
    /// </summary>
    public interface IStepperMotorConfiguration
    {
    }
}

/*
 * Callbacks for stepper motor start and stop, carrying target and current positions in
 * millimetres.
 */
namespace Brilato.Core {
  public delegate void StepperMotorStartedHandler(double targetPositionInMm);

  public delegate void StepperMotorStoppedHandler(double currentPositionInMm);
}

/*
 * Carries one enabled flag, which is set in the constructor and read-only afterwards.
 */
namespace TubeContracts.Inspection
{
  using System;

  public class InspectionChangedEventArgs : EventArgs
  {
    public bool InspectionEnabled { get; }

    public InspectionChangedEventArgs(bool enabled)
    {
      InspectionEnabled = enabled;
    }
  }
}

/*
 * Carries one readiness flag, fixed in the constructor, for ReadyForInspection handlers.
 */
namespace TubeContracts.Inspection
{
  using System;

  public class ReadyForInspectionEventArgs : EventArgs
  {
    public bool Ready { get; }

    public ReadyForInspectionEventArgs(bool ready)
    {
      Ready = ready;
    }
  }
}

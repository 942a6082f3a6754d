using TubeSystem.StateManager.Production;

namespace TubeSystem.Objects
{
    /// <summary>
    /// Commands sent to a presenter through NotifyUpdate; the numeric values are explicit.
    /// </summary>
    public enum NotifyAction
    {
        Invalidate = 0, // Force a redraw of the presenter
        UpdateMaximum = 1, // Ask the presenter to search for new maximum position.
        NavigateToCurrent = 2, // Ask the presenter to navigate to the current position.
        StopBackgroundWorker = 3, // Ask the presenter to stop the background worker.
        StartBackgroundWorker = 4, // Ask the presenter to start the background worker.
        PauseBackgroundWorker = 5, // Ask the presenter to pause the background worker.
        ResumeBackgroundWorker = 6, // Ask the presenter to resume the background worker.
        RewinderTerminating = 7, // The program ends: the rewinder side lets go of the roll.
    }

    public delegate void ReadAllMachineCountersDelegate(out bool machineStopped, out ProductionStateId aCurrentProductionState, out int aRepeatCounterTotal, out int aLabelCounterTotal,
       out int aGoodLabelCounterTotal, out int aDefectiveLabelCounterTotal, out int aGoodRepeatCounterTotal, out int aDefectiveRepeatCounterTotal);

    /// <summary>
    /// Receives defect data together with the action it should perform.
    /// </summary>
    public interface nqIDefectsPresenter
    {
        void NotifyUpdate(DefectsData aDefectsData, NotifyAction aNotifyAction);
    }
}

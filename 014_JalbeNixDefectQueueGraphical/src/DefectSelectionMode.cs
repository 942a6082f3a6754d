namespace JalbeNix.DefectQueue.Graphical;


/// <summary>
/// Used to control forcing external defect selections.
/// </summary>
internal enum DefectSelectionMode
{
    /// <summary>
    /// Normally allow external defect selection.
    /// </summary>
    NoForce = 0,

    /// <summary>
    /// Force external defect selection and visualize the new defect.
    /// </summary>
    ForceAndVisualize = 1,

    /// <summary>
    /// Forces the external selection until the target is reached, per the queue's selection modes.
    /// </summary>
    ForceTargetReached = 2,
}

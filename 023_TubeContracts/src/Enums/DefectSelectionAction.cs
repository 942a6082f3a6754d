namespace TubeContracts.Enums
{
    /// <summary>
    /// What the operator did with a defect picked in the defect queue.
    /// </summary>
    public enum DefectSelectionAction
    {
        Manual,
        Good,
        Teach,
        ResultViewAfterPosition,
    }

    public enum IlluminationDevice
    {
    }
}

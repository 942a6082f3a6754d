namespace TubeContracts.Enums;

public enum VariableDataEvaluationLogic
{
    /// <summary>
    /// Zero means the zone is not inspected at all.
    /// </summary>
    NoInspection = 0,
    Static = 1,
    Increment = 2,
    Decrement = 3,
    Database = 4,
    /// <summary>
    /// The name the VDP database service uses for Database.
    /// </summary>
    VariableDataLookup = Database,
    /// <summary>
    /// The string variants count up or down in text form rather than as numbers.
    /// </summary>
    IncrementString = 5,
    DecrementString = 6
}

namespace TubeContracts.Enums;

//Reserviert für entsprechendes additives Flag in (Qlink)IO.Serial.Write.SetOperationModeCommand(TQSOperationModeType OperationModeType).
public enum QLinkOperationMode
{
    /// <summary>
    /// Numeric values are sent to the controller, so they must not be renumbered.
    /// </summary>
    Editor = 0,
    Rewinder = 1,
    Viewer = 2, //Liest Editor informatonen aus, im QLink/Machine-Program.
    Deferred = 3,
    Packaging = 4,

    // Other names callers use.
    QLink = Editor,
}

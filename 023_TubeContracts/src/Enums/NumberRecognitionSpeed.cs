namespace TubeContracts.Enums;

//Behebt die leider erforderliche Dopplung mit der eigentlich gleichartigen INT-Enumeration in QLink.
public enum NumberRecognitionSpeed
{
    /// <summary>
    /// Values start at 2 to match the integer codes of the counterpart enumeration.
    /// </summary>
    Medium = 2,
    High = 3
}

namespace TubeContracts.Enums;

public enum ZoneType
{
    /// <summary>
    /// Mask is the zero default of an uninitialized field.
    /// </summary>
    Mask,
    Matrix,
    Secondary,
    Barcode,
    NumberRecognition,
    PdfOverlayBoundary,

    /// <summary>
    /// No zone type chosen.
    /// </summary>
    None = -1,

    // Other names callers use.
    Fail = None,
    TraditionalMatrixCodeZone = Matrix,
}

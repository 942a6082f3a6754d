namespace TubeContracts.Enums;

public enum ZoneEditorDrawingMode
{
    /// <summary>
    ///  easiest Way
    ///  freehand mask creation
    /// </summary>
    ContourLines = 0,

    /// <summary>
    ///  Zone creation for even looking objects
    /// </summary>
    MagicWand = 1,

    //Mask removation
    Eraser = 2,
    /// <summary>
    /// Values 0 to 10 identify the tool; keep them stable where the mode is stored.
    /// </summary>
    Pen = 3,

    /// <summary>
    ///  Bounds defined by 2 points
    /// </summary>
    Rectangle = 4,

    /// <summary>
    ///  Bounds defined by 2 points
    /// </summary>
    Ellipse = 5,

    /// <summary>
    ///  Any number of points in between 3 and infinite
    /// </summary>
    Polygon = 6,

    //Interaction with a drawn item
    Drag = 7,

    //Barcode specific
    BarcodeZone = 8,
    //NumberRecognition specific
    NumberRecognitionZone = 9,
    //Generic specific
    Generic = 10,
}

/*
 * Marker sides numbered 0 to 3: Bottom, Left, Top, Right.
 */
namespace TubeContracts.Enums;

public enum SideMarkerOrientation
{
    Bottom = 0,
    Left = 1,
    Top = 2,
    Right = 3
}

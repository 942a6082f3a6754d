/*
 * Each option is its own bit, 1 through 16, so values combine by bitwise OR.
 */
namespace TubeContracts.Enums;

public enum NumberRecognitionOverlayDraw
{
    String = 1,
    StringContour = 2,
    StringBox = 4,
    StringCharBox = 8,
    StringCharPosition = 16,
}

/*
 * Colour channel selection, numbered red, green, blue from 0.
 */
namespace TubeContracts.Enums;

public enum VariableDataColorChannel
{
    Red = 0,
    Green = 1,
    Blue = 2
}

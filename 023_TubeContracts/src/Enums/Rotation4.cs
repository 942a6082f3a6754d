/*
 * Quarter-turn rotations; the value times 90 gives the angle in degrees.
 */
namespace TubeContracts.Enums;

public enum Rotation4
{
    RotationNone = 0,
    Rotation90 = 1,
    Rotation180 = 2,
    Rotation270 = 3
}

/*
 * Bit flags for a lane. Off aliases lsUserDisabled, so disabled plus selected gives 3.
 */
using System;

namespace TubeSystem.Objects
{
    [Flags]
    public enum nqLaneState
    {
        lsNormal = 0,
        lsUserDisabled = 1,
        Off = lsUserDisabled,
        lsUserSelected = 2,
    }
}

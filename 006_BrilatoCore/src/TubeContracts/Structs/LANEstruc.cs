/*
 * Holds a lane as a left position, width and enabled flag, with a computed right edge and a
 * field-by-field equality check.
 */
using System;
using TubeContracts;

namespace TubeContracts.Structs
{
    [Obsolete("Use LaneService instead.")]
    public struct LANEstruc
    {
        public int left_pos;
        public int width;
        public bool enabled;
        /// <summary>
        /// Example: a left_pos of 10 and a width of 5 give a Right of 15.
        /// </summary>
        public int Right =>left_pos+width;

        public bool IsEqual(ref LANEstruc other)
        {
            return left_pos == other.left_pos && width == other.width && enabled == other.enabled;
        }

    }    


}

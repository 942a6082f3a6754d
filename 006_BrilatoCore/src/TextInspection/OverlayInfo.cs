/*
 * Carries a native pointer and an integer stride together as one mutable pair.
 */
using System;

namespace Brilato.Core.TextInspection
{
    public class OverlayInfo
    {
        public IntPtr ImagePointer { get; set; }
        public int Stride { get; set; }
    }
}

namespace AuxiliaryFunctions.Interop
{
    public static class PInvoke
    {
        /// <summary>
        /// Position of the highest set bit (0..63), or -1 when no bit is set (as ntdll's
        /// RtlFindMostSignificantBit).
        /// </summary>
        public static int RtlFindMostSignificantBit(ulong set)
        {
            int position = -1;
            while (set != 0)
            {
                set >>= 1;
                position++;
            }
            return position;
        }
    }
}

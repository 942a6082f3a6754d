namespace TubeTraverse
{
    /// <summary>
    /// A trigger position of the traversing camera: the absolute line counter of the stripe camera
    /// and the top line of the stripe in which the trigger fell.
    /// </summary>
    public struct AbsLine_TopLine
    {
        public long AbsLine;
        public int TopLine;
    }
}

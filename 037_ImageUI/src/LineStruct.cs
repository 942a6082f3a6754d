namespace ImageUI
{
    /// <summary>
    /// A line drawn in an image, from (X1, Y1) to (X2, Y2) in pixels. Two lines are equal when
    /// their end points are.
    /// </summary>
    public struct LineStruct
    {
        public int X1;
        public int Y1;
        public int X2;
        public int Y2;

        public LineStruct(int x1, int y1, int x2, int y2)
        {
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
        }

        public static bool operator ==(LineStruct a, LineStruct b)
        {
            return a.X1 == b.X1 && a.Y1 == b.Y1 && a.X2 == b.X2 && a.Y2 == b.Y2;
        }

        public static bool operator !=(LineStruct a, LineStruct b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is LineStruct other && this == other;
        }

        public override int GetHashCode()
        {
            return (X1, Y1, X2, Y2).GetHashCode();
        }
    }
}

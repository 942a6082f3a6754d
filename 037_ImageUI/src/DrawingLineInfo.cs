using System;
using System.Drawing;

namespace ImageUI
{
    /// <summary>
    /// One stroke drawn in the zone editor: a line and its thickness in pixels. Its end points are
    /// filled as squares of that size, so the joints between strokes show no gaps.
    /// </summary>
    public class DrawingLineInfo
    {
        public DrawingLineInfo(LineStruct line, double strokeThickness)
        {
            Line = line;
            StrokeThickness = strokeThickness;
        }

        public LineStruct Line { get; private set; }

        public double StrokeThickness { get; }

        public Point P1 => new Point(Line.X1, Line.Y1);

        public Point P2 => new Point(Line.X2, Line.Y2);

        public Rectangle R1 => EndRectangle(P1);

        public Rectangle R2 => EndRectangle(P2);

        /// <summary>Moves the line by the offset.</summary>
        public void AddOffsetToLine(Point offset)
        {
            Line = new LineStruct(Line.X1 + offset.X, Line.Y1 + offset.Y, Line.X2 + offset.X, Line.Y2 + offset.Y);
        }

        private Rectangle EndRectangle(Point p)
        {
            int size = Math.Max(1, (int)Math.Round(StrokeThickness));
            return new Rectangle(p.X - size / 2, p.Y - size / 2, size, size);
        }
    }
}

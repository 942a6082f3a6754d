/*
 * Draws freehand strokes as a list of line segments, with the pen and brush supplied by the
 * subclass. Each segment is drawn as a line plus two filled rectangles taken from its line info.
 * AddLine lets one stroke grow while the user keeps drawing.
 */
using System.Collections.Generic;
using System.Drawing;
using ImageUI;

namespace Brilato.Core.Commands
{
    public abstract class DrawPixelBasedCommand : DrawLinesCommand
    {
        public abstract Pen Pen { get; }

        public abstract Brush Brush { get;  }

        public DrawPixelBasedCommand(List<DrawingLineInfo> lines) : base(lines)
        {
        }

        public override void Execute(object o)
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            Graphics g = o as Graphics;
            if (g != null)
            {
                foreach (var line in Lines)
                {
                    // In both shown subclasses the pen is a static shared object, so its width is
                    // overwritten before each segment. This lets every segment keep its own
                    // thickness.
                    Pen.Width = (float)line.StrokeThickness;
                    g.DrawLine(Pen, line.P1, line.P2);
                    g.FillRectangle(Brush, line.R1);
                    g.FillRectangle(Brush, line.R2);
                }
            }
        }

        public override void PreliminaryExecute(object o)
        {
        }

        public void AddLine(DrawingLineInfo line)
        {
            Lines.Add(line);
        }
    }
}

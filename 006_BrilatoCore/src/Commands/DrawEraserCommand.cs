/*
 * A pixel-based stroke command that paints its lines and end rectangles in opaque white. It uses
 * one static pen and one static brush, which every eraser command shares.
 */
using System.Collections.Generic;
using System.Drawing;
using ImageUI;

namespace Brilato.Core.Commands
{
    public class DrawEraserCommand : DrawPixelBasedCommand
    {
        private static readonly Color EraserColor = Color.FromArgb(255, 255, 255, 255);
        private static readonly Brush EraserBrush = new SolidBrush(EraserColor);
        private static readonly Pen EraserPen = new Pen(EraserColor);

        public DrawEraserCommand(List<DrawingLineInfo> lines) : base(lines)
        {
        }

        public override Brush Brush => EraserBrush;

        public override Pen Pen => EraserPen;
    }
}

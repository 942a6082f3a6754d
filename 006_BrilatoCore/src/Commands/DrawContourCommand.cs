/*
 * Represents one contour stroke as a command holding a single line. Its only drawing happens in
 * the preliminary pass, where it paints the line onto the supplied Graphics with a 5-pixel red
 * erase pen; Execute draws nothing. The pens and the ExecutesBeforeLabelExtraction flag are
 * static, so every instance shares them, and the undo manager sets the flag before each rendering
 * pass.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using ImageUI;
using TubeContracts.Pattern;

namespace Brilato.Core.Commands
{
    public class DrawContourCommand : DrawLinesCommand
    {
        public static readonly Color ContourDrawingColorBefore = Color.Orange;
        public static readonly Color EraseDrawingColor = Color.Red;
        public static readonly Color ContourDrawingColorAfter = Color.FromArgb(255, 255, 255, 240);
        private static Pen contourDrawingPenBefore = new Pen(ContourDrawingColorBefore, 1.0f);
        private static Pen contourDrawingPenAfter = new Pen(ContourDrawingColorAfter, 2.0f);
        private static Pen eraseContourDrawingPen = new Pen(EraseDrawingColor, 5.0f);
        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        public static bool ExecutesBeforeLabelExtraction { get; set; }

        public DrawContourCommand(DrawingLineInfo line) : base(line)
        {
        }

        /// <summary>
        /// This is the only entry in Lines, because the single-line base constructor adds exactly
        /// one.
        /// </summary>
        public DrawingLineInfo Line => Lines[0];

        protected static Pen CurrentContourDrawingPen => ExecutesBeforeLabelExtraction ? contourDrawingPenBefore : contourDrawingPenAfter;

        public override void Execute(object o)
        {
        }

        public override void PreliminaryExecute(object o)
        {
            // Arguments that are not a Graphics are ignored without an error.
            if (o is Graphics g)
                g.DrawLine(eraseContourDrawingPen, Line.P1, Line.P2);
        }
    }
}

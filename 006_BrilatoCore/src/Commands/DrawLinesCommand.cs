/*
 * Base for commands that own a list of line segments, filled once by either constructor.
 * Subclasses decide how Execute and PreliminaryExecute render the segments, while Move applies the
 * same offset to every stored line.
 */
using System.Collections.Generic;
using System.Drawing;
using ImageUI;
using TubeContracts.Pattern;

namespace Brilato.Core.Commands
{
    public abstract class DrawLinesCommand : IMoveableObjectCommand
    {
        protected List<DrawingLineInfo> Lines { get; } = new List<DrawingLineInfo>();

        public DrawLinesCommand(List<DrawingLineInfo> lines)
        {
            this.Lines.AddRange(lines);
        }

        public DrawLinesCommand(DrawingLineInfo line)
        {
            this.Lines.Add(line);
        }

        public abstract void Execute(object o);

        public abstract void PreliminaryExecute(object o);

        public void Move(Point p)
        {
            foreach (var line in this.Lines)
            {
                line.AddOffsetToLine(p);
            }
        }

        /// <summary>
        /// True only when no line was ever added. FinishCommand in the undo manager uses it to keep
        /// empty strokes out of the history.
        /// </summary>
        public bool IsEmpty => Lines.Count == 0;
    }
}

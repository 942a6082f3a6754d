/*
 * A pixel-based stroke command whose colour is chosen by zone type. The zone enum value, cast to
 * int, indexes static pen and brush arrays that are built from the same three-colour list.
 * DrawRegionCommand reads GetPen by index to colour its region remaps, so both classes rely on
 * that index order matching the zone values.
 */
using System.Collections.Generic;
using System.Drawing;
using ImageUI;
using TubeContracts.Enums;

namespace Brilato.Core.Commands
{
    public class DrawPenCommand : DrawPixelBasedCommand
    {
        public static readonly Color BackgroundColor = Color.FromArgb(255, 255, 255, 255);

        public static readonly Color PenColorMatrix = Color.FromArgb(255, 0, 255, 242);

        public static readonly Color PenColorSecondary = Color.FromArgb(255, 255, 0, 241);
        public static readonly Color PenColorMask = Color.FromArgb(255, 255, 255, 0);
        /// <summary>
        /// Static field initializers run in textual order, so the colour fields above must stay
        /// declared before s_pens and s_brushes; otherwise the arrays would be built from default
        /// colours.
        /// </summary>
        private static readonly Pen[] s_pens = InitializePens();

        private static readonly Brush[] s_brushes = InitializeBrushes();
        /// <summary>
        /// Must be 0, 1 or 2. Any other ZoneType value makes reading Brush or Pen throw
        /// IndexOutOfRangeException.
        /// </summary>
        private readonly int zoneTypeIndex;

        private static Pen[] InitializePens()
        {
            var penColors = PenColorsFromZoneType();

            return new[]
            {
                new Pen(penColors[0]),
                new Pen(penColors[1]),
                new Pen(penColors[2])
            };
        }

        /// <summary>
        /// Index 1 is the matrix colour, following the order set in PenColorsFromZoneType.
        /// </summary>
        public static Brush BrushMatrix => s_brushes[1];
        
        private static Brush[] InitializeBrushes()
        {
            var penColors = PenColorsFromZoneType();

            return new Brush[]
            {
                new SolidBrush(penColors[0]),
                new SolidBrush(penColors[1]),
                new SolidBrush(penColors[2])
            };
        }

        public static Pen GetPen(int index)
        {
            return s_pens[index];
        }

        public DrawPenCommand(List<DrawingLineInfo> lines, ZoneType zoneType) : base(lines)
        {
            this.zoneTypeIndex = (int) zoneType;
        }

        /// <summary>
        /// This order defines the indices shared by the pen and brush arrays: 0 is mask, 1 is
        /// matrix and 2 is secondary.
        /// </summary>
        private static Color[] PenColorsFromZoneType() =>
            new[] { PenColorMask, PenColorMatrix, PenColorSecondary };

        public override Brush Brush => s_brushes[zoneTypeIndex];
        public override Pen Pen => s_pens[zoneTypeIndex];
    }
}

/*
 * Ellipse form of nqShape: its constructors set ShapeType to Ellipse, taking the bounds either as
 * location and size or as a rectangle.
 */
using System.Drawing;

namespace Brilato.Core
{
    public class nqShapeEllipse : nqShape
    {
        public nqShapeEllipse()
        {

        }

        public nqShapeEllipse(Point aLocation, Size aSize)
                : base(aLocation, aSize, nqShapeType.Ellipse)
        {

        }

        public nqShapeEllipse(Rectangle rect)
            : base(rect.Location, rect.Size, nqShapeType.Ellipse)
        {

        }
    }
}

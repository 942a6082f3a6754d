/*
 * Rectangle form of nqShape: its constructors set ShapeType to Rectangle, taking the bounds either
 * as location and size or as a rectangle.
 */
using System.Drawing;

namespace Brilato.Core
{
    public class nqShapeRectangle : nqShape
    {
        public nqShapeRectangle()
        {

        }

        public nqShapeRectangle(Point aLocation, Size aSize)
                : base(aLocation, aSize, nqShapeType.Rectangle)
        {

        }

        public nqShapeRectangle(Rectangle rect)
            : base(rect.Location, rect.Size, nqShapeType.Rectangle)
        {

        }

    }
}

/*
 * Polygon form of nqShape. One constructor keeps the caller's Location, Size and list as given,
 * and stores that same list instance. The other derives the bounding box from the points with
 * GetBox and copies the points into a new list.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Brilato.Core
{
    public class nqShapePolygon : nqShape
    {
        public nqShapePolygon()
        {

        }

        public nqShapePolygon(Point aLocation, Size aSize, List<Point> aPolyPoints)
                : base(aLocation, aSize, nqShapeType.Polygon)
        {
            this.PolygonPoints = aPolyPoints;
        }

        public nqShapePolygon(IEnumerable<Point> aPolyPoints)
                : base(GetBox(aPolyPoints), nqShapeType.Polygon)
        {
            this.PolygonPoints = new List<Point>(aPolyPoints);
        }

        
        /// <summary>
        /// Finds the minimum and maximum coordinates, so (2,5) and (8,1) give left 2, top 1, right
        /// 8, bottom 5, which is a 6x4 box. With no points, left stays at int.MaxValue and the
        /// result is Rectangle.Empty.
        /// </summary>
        private static System.Drawing.Rectangle GetBox(IEnumerable<Point> points)
        {
            int left=int.MaxValue, top=int.MaxValue, right = int.MinValue, bottom = int.MinValue;

            foreach (var point in points)
            {
                if (point.X < left) left = point.X;
                if (point.X > right) right = point.X;
                if (point.Y < top) top = point.Y;
                if (point.Y > bottom) bottom = point.Y;
            }

            if (left == int.MaxValue) return Rectangle.Empty;
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

    }
}

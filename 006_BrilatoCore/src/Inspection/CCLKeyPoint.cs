/*
 * A value type that stores a point, a bounding box and an area, with value equality over all
 * three. Its setters change the fields in place, so they act only on the instance they are called
 * on, and a copy read out of a collection stays unchanged.
 */
namespace Brilato.Core.Inspection
{
    using System;
    using System.Drawing;

    public struct CCLKeyPoint : IEquatable<CCLKeyPoint>
    {
        private PointF m_Point;
        /// <summary>
        /// This is a field rather than a property so that SetBox can assign X, Y, Width and Height
        /// directly; assigning them through a property would only change a returned copy.
        /// </summary>
        private Rectangle m_Box;

        public PointF Point => m_Point;

        public Rectangle Box => m_Box;

        public int Area { get; set; }

        public void SetBox(int x, int y, int width, int height)
        {
            m_Box.X = x;
            m_Box.Y = y;
            m_Box.Width = width;
            m_Box.Height = height;
        }

        public void SetPoint(float x, float y)
        {
            m_Point.X = x;
            m_Point.Y = y;
        }

        public void SetPoint(PointF point)
        {
            m_Point = point;
        }

        /// <summary>
        /// A null argument or one of another type makes the unboxing cast throw, and the catch
        /// turns that into false.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                var other = (CCLKeyPoint)obj;
                return Equals(other);
            }
            catch
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // This hashes the same three members that Equals compares, so equal key points get
            // equal hash codes.
            return HashCode.Combine(Point, Box, Area);
        }

        public static bool operator ==(CCLKeyPoint left, CCLKeyPoint right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(CCLKeyPoint left, CCLKeyPoint right)
        {
            return !(left == right);
        }

        public bool Equals(CCLKeyPoint other)
        {
            return Point == other.Point &&
                   Box == other.Box &&
                   Area == other.Area;
        }
    }
}

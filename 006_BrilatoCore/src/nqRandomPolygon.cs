/*
 * Builds a random polygon inside a rectangle by walking once around the rectangle's centre. Each
 * vertex gets a random angular step and a random distance of half to all of the half-width and
 * half-height. The steps are scaled to add up to a full turn, so the vertices follow one another
 * in angle order around the centre.
 */
using System;
using System.Drawing;

namespace Brilato.Core
{
    public static class nqRandomPolygon
    {
        static readonly Random rand = new Random();
        /// <summary>
        /// Integer copy of MakeRandomPolygonF. The float points already hold whole numbers, so the
        /// cast loses nothing.
        /// </summary>
        public static Point[] MakeRandomPolygonI(int num_vertices, Rectangle bounds)
        {
            PointF[] floats = MakeRandomPolygonF(num_vertices, bounds);
            Point[] result = new Point[num_vertices];

            for (int i = 0; i < num_vertices; i++)
            {
                result[i].X = (int)floats[i].X;
                result[i].Y = (int)floats[i].Y;
            }

            return result;
        }

        public static PointF[] MakeRandomPolygonF(int num_vertices, Rectangle bounds)
        {
            // Make a random radial scale for each vertex.
            double[] scale = new double[num_vertices];
            for (int i = 0; i < num_vertices; i++)
                scale[i] = rand.NextDouble(0.5, 1);

            // Make a random total number of degrees for each segment between vertices.
            double[] arc = new double[num_vertices];
            double total_arc = 0;
            for (int i = 0; i < num_vertices; i++)
            {
                arc[i] = rand.NextDouble(1, 10);
                total_arc += arc[i];
            }

            // Convert the arcs to radians.
            double[] theta = new double[num_vertices];
            // Scales the arcs to a full turn: arcs 2, 3 and 5 give a total of 10 and a factor of
            // 2π / 10, so the steps are 0.4π, 0.6π and π.
            double draw_radians = (2 * Math.PI) / total_arc;
            for (int i = 0; i < num_vertices; i++)
                theta[i] = arc[i] * draw_radians;

            // Make the polygon.
            PointF[] points = new PointF[num_vertices];
            float rx = (float)bounds.Width / 2f;
            float ry = (float)bounds.Height / 2f;
            float cx = bounds.MidX();
            float cy = bounds.MidY();
            double angle = 0;
            for (int i = 0; i < num_vertices; i++)
            {
                // Coordinates are truncated to whole numbers even though PointF is returned.
                points[i] = new PointF(
                    (int)(cx + rx * scale[i] * Math.Cos(angle)),
                    (int)(cy + ry * scale[i] * Math.Sin(angle)));

                angle += theta[i];
            }

            return points;
        }
    };
} // namespace Brilato.Core

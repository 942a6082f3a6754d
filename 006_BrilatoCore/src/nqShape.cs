/*
 * Models a manual mask shape: a rectangle, ellipse or polygon whose bounding box is Location plus
 * Size, with polygon points in absolute image coordinates. GetMask and GetMaskDownsampled draw the
 * shape in blue into a new 32-bit ARGB bitmap and wrap it in an nqMask placed at Location, either
 * at full scale or divided by the subsampling factors. Copy and Rotate build new subclass
 * instances. Multiply repeats the shape across web lanes: it takes the reference image and
 * distortion services from the service registry, converts pixel x positions to millimetres, steps
 * by one lane width to the left and to the right while the shape stays inside the image, converts
 * back to pixels, and keeps each copy that lies inside the inspection lane boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using JalbeNix.ServiceRegistry;
using JalbeNix.Lanes;
using Windows = System.Windows;

namespace Brilato.Core
{
    /// <summary>
    /// Manual mask shape
    /// </summary>
    public class nqShape
    {
        public System.Drawing.Point Location { get; set; }
        public System.Drawing.Size Size { get; set; }
        /// <summary>
        /// Computed from Location and Size on every read; it is not stored, so changing either
        /// property moves it.
        /// </summary>
        public System.Drawing.Rectangle BoundingBox
        {
            get
            {
                return new System.Drawing.Rectangle(Location, Size);
            }
        }
        public nqShapeType ShapeType { get; set; }
        /// <summary>
        /// Used only when ShapeType is Polygon. The points are absolute, and the drawing code
        /// subtracts Location to make them local to the bitmap.
        /// </summary>
        public List<System.Drawing.Point> PolygonPoints { get; set; } = new List<System.Drawing.Point>();

        /// <summary>
        /// Leaves Location and Size at zero and ShapeType at the enum's default value.
        /// </summary>
        public nqShape()
        {

        }

        public nqShape(System.Drawing.Point aLocation, System.Drawing.Size aSize, nqShapeType aShapeType)
        {
            Location = aLocation;
            Size = aSize;
            ShapeType = aShapeType;
        }

        public nqShape(System.Drawing.Rectangle rect, nqShapeType aShapeType)
            : this(rect.Location, rect.Size, aShapeType)
        {

        }




        /// <summary>
        /// Comparision Based on Type and Shape.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>True if Shape is the same.</returns>
        public override bool Equals(object obj)
        {
            // Shapes are equal when they share type, size, location and the same polygon points in
            // the same order; the same points in a different order compare unequal.
            nqShape shape = obj as nqShape;
            if (shape == null)
            {
                return false;
            }

            if (this.ShapeType != shape.ShapeType)
            {
                return false;
            }

            if (!this.Size.Equals(shape.Size))
            {
                return false;
            }


            if (!this.Location.Equals(shape.Location))
            {
                return false;
            }

            if (this.PolygonPoints.Count != shape.PolygonPoints.Count)
            {
                return false;
            }

            // Walks the points from last to first; since the counts already match, the order of
            // the walk does not change the result.
            for (int i = this.PolygonPoints.Count - 1; i >= 0; i--)
            {
                if (!this.PolygonPoints[i].Equals(shape.PolygonPoints[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Draws at the position of rect. Rectangle and ellipse fill rect directly. Polygon points
        /// are shifted by rect.Location minus Location, so with Location (100,50) and rect at (0,0)
        /// the point (110,60) lands at (10,10).
        /// </summary>
        private void DrawShape(System.Drawing.Graphics gr, System.Drawing.Brush brush, System.Drawing.Rectangle rect)
        {
            switch (this.ShapeType)
            {
                case nqShapeType.Rectangle:
                    gr.FillRectangle(brush, rect);
                    break;
                case nqShapeType.Ellipse:
                    gr.FillEllipse(brush, rect);
                    break;
                case nqShapeType.Polygon:
                    var pts = this.PolygonPoints;

                    // Fewer than two points draws nothing. Exactly two draws a line whose pen
                    // takes the brush colour, which requires brush to be a SolidBrush
                    // (Brushes.Blue is one). Three or more fill a polygon.
                    if (pts.Count >= 2)
                    {
                        var shift = new System.Drawing.PointF(rect.X - Location.X, rect.Y - Location.Y);
                        var points = new System.Drawing.PointF[pts.Count];
                        for (int i = 0, count = pts.Count; i < count; i++)
                        {
                            points[i].X = pts[i].X + shift.X;
                            points[i].Y = pts[i].Y + shift.Y;
                        }

                        if (pts.Count == 2)
                        {
                            using (System.Drawing.Pen pen = new System.Drawing.Pen(((System.Drawing.SolidBrush)brush).Color))
                            {
                                gr.DrawLine(pen, points[0], points[1]);
                            }
                        }
                        else
                        {
                            gr.FillPolygon(brush, points);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Draws at the bitmap origin, scaled down by the subsampling factors; both factors must be
        /// non-zero.
        /// </summary>
        private void DrawShape(System.Drawing.Graphics gr, System.Drawing.Brush brush, IInspectionSettings inspectionSettings)
        {

            switch (this.ShapeType)
            {
                case nqShapeType.Rectangle:
                    gr.FillRectangle(brush,
                        new System.Drawing.Rectangle(0, 0, this.Size.Width / inspectionSettings.SubsamplingHorizontal,
                            this.Size.Height / inspectionSettings.SubsamplingVertical));
                    break;
                case nqShapeType.Ellipse:
                    gr.FillEllipse(brush, new System.Drawing.Rectangle(0, 0, this.Size.Width / inspectionSettings.SubsamplingHorizontal,
                            this.Size.Height / inspectionSettings.SubsamplingVertical));
                    break;
                case nqShapeType.Polygon:
                    var pts = this.PolygonPoints;

                    if (pts.Count >= 2)
                    {
                        var points = new System.Drawing.PointF[pts.Count];
                        for (int i = 0, count = pts.Count; i < count; i++)
                        {
                            // Integer division runs before the value is stored as a float: with
                            // Location.X 100, point X 107 and factor 2, the result is 7 / 2 = 3,
                            // not 3.5.
                            points[i].X = (pts[i].X - Location.X) / inspectionSettings.SubsamplingHorizontal;
                            points[i].Y = (pts[i].Y - Location.Y) / inspectionSettings.SubsamplingVertical;
                        }

                        if (pts.Count == 2)
                        {
                            using (System.Drawing.Pen pen = new System.Drawing.Pen(((System.Drawing.SolidBrush)brush).Color))
                            {
                                gr.DrawLine(pen, points[0], points[1]);
                            }
                        }
                        else
                        {
                            gr.FillPolygon(brush, points);
                        }
                    }

                    break;
            }
        }

        public nqMask GetMask()
        {
            // The Bitmap constructor throws unless both Size dimensions are positive. The bitmap
            // is handed to nqMask and is not disposed here.
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(this.Size.Width, this.Size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(bitmap))
            {
                // A rectangle at the origin with the shape's own size places the shape's Location
                // at the bitmap's top-left corner.
                this.DrawShape(gr, System.Drawing.Brushes.Blue, new System.Drawing.Rectangle(System.Drawing.Point.Empty, this.Size));
            }
            return new nqMask(this.Location.X, this.Location.Y, bitmap, System.Drawing.Color.White);
        }

        /// <summary>
        /// A Size of 100x50 with factors 2 and 1 gives a 50x50 bitmap, and the mask location
        /// becomes (Location.X / 2, Location.Y). Both divisions truncate.
        /// </summary>
        public nqMask GetMaskDownsampled(IInspectionSettings inspectionSettings)
        {
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(this.Size.Width / inspectionSettings.SubsamplingHorizontal,
                this.Size.Height / inspectionSettings.SubsamplingVertical,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(bitmap))
            {
                this.DrawShape(gr, System.Drawing.Brushes.Blue, inspectionSettings );
            }
            return new nqMask(this.Location.X / inspectionSettings.SubsamplingHorizontal, 
                this.Location.Y / inspectionSettings.SubsamplingVertical, bitmap,
                System.Drawing.Color.White);
        }

        /// <summary>
        /// Any type other than Rectangle or Ellipse is copied as a polygon. The new list holds its
        /// own point values and keeps the original Location and Size.
        /// </summary>
        public nqShape Copy()
        {
            switch (ShapeType)
            {
                case nqShapeType.Rectangle:
                    return new nqShapeRectangle(Location, Size);
                case nqShapeType.Ellipse:
                    return new nqShapeEllipse(Location, Size);
                default:
                    var pointsCopied = new List<System.Drawing.Point>();
                    PolygonPoints.ForEach((System.Drawing.Point pp) => pointsCopied.Add(new System.Drawing.Point(pp.X, pp.Y)));
                    return new nqShapePolygon(Location, Size, pointsCopied);
            }
        }

        /// <summary>
        /// Rotates the shape by 180 degrees inside a width x height frame, mapping each point (x,y)
        /// to (width-x, height-y).
        /// </summary>
        public nqShape Rotate(int width, int height)
        {
            System.Drawing.Point rotatePoint(System.Drawing.Point pt)
            {
                return new System.Drawing.Point(width - pt.X, height - pt.Y);
            }
            switch (ShapeType)
            {
                case nqShapeType.Rectangle:

                    // The rotated bottom-right corner becomes the new top-left. In a 1000x500
                    // frame, a box at (100,50) with size 20x10 has its corner at (120,60), which
                    // maps to (880,440) with the same size.
                    return new nqShapeRectangle(rotatePoint(new System.Drawing.Point(BoundingBox.Right, BoundingBox.Bottom)), Size);
                case nqShapeType.Ellipse:
                    return new nqShapeEllipse(rotatePoint(new System.Drawing.Point(BoundingBox.Right, BoundingBox.Bottom)), Size);
                default:
                    List<System.Drawing.Point> pointsCopied = new List<System.Drawing.Point>();
                    PolygonPoints.ForEach(pp => pointsCopied.Add(rotatePoint(pp)));

                    return new nqShapePolygon(rotatePoint(new System.Drawing.Point(BoundingBox.Right, BoundingBox.Bottom)), Size, pointsCopied);
            }
        }

        /// <summary>
        /// Always returns the copy of this shape first, followed by any repeated copies.
        /// </summary>
        public List<nqShape> Multiply(IWebLane[] webLanes)
        {
            IReferenceImageService referenceImageService = ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.ReferenceImageManager] as IReferenceImageService;
            // The step is the first lane's width in millimetres, or the second lane's width when
            // there are more than two lanes. webLanes must not be empty.
            double width = webLanes[0].WidthMM;
            if (webLanes.Length > 2)
            {
                width = webLanes[1].WidthMM;
            }
            var referenceImageInfo = referenceImageService.ReferenceImageInfo;

            var result = new List<nqShape>();
            result.Add(Copy());
            // With no reference image, or a step that is NaN or zero, no repeats are made.
            if (referenceImageInfo.IsEmpty || Double.IsNaN(width) || width == 0)
            {
                return result;
            }

            IDistortionService distortionService = ((IDistortionService)ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.DistortionManager]);
            // The millimetre positions of column 0 and ColumnsInUse bound the image. They are
            // swapped if needed so that min <= max whatever the direction of the mapping.
            double max = distortionService.GetAbsolutePositionOutsideMM(referenceImageInfo.ColumnsInUse);
            double min = distortionService.GetAbsolutePositionOutsideMM(0);
            if (max < min)
            {
                var tmp = max;
                max = min;
                min = tmp;
            }

            var minLeft = webLanes.GetLeftInspectionLaneBoundary();
            var maxRight = webLanes.GetRightInspectionLaneBoundary();

            // A copy is kept only if both its left and right pixel edges lie within [minLeft,
            // maxRight].
            bool check(System.Drawing.Rectangle rect)
            {
                if (rect.Left > maxRight || rect.Left < minLeft || rect.Right < minLeft || rect.Right > maxRight)
                {
                    return false;
                }
                return true;
            }

            // Converts the box's left and right edges to millimetres and moves both by one step at
            // a time, first to the left and then to the right. Each direction stops at the first
            // step where an edge falls outside [min, max]. Copies that fail check are skipped, but
            // stepping continues. Example: edges at 300 and 320 mm, step 100, range 0 to 1000.
            // This gives left copies at 200, 100 and 0, and right copies from 400 to 900; at 1000
            // the right edge would be 1020, which is outside the range.
            void createRectangleBased(Func<System.Drawing.Rectangle, nqShape> creator)
            {
                var lt = distortionService.GetAbsolutePositionOutsideMM(BoundingBox.Left);
                var rt = distortionService.GetAbsolutePositionOutsideMM(BoundingBox.Right);
                var lt1 = lt;
                var rt1 = rt;
                while (true)
                {
                    lt1 -= width;
                    rt1 -= width;
                    if (lt1 >= min && lt1 <= max && rt1 >= min && rt1 <= max)
                    {
                        var ll = distortionService.GetAbsolutePositionOutsidePX(lt1);
                        var rr = distortionService.GetAbsolutePositionOutsidePX(rt1);
                        // Only the horizontal edges are remapped; Top and Bottom stay in pixels,
                        // unchanged.
                        var rect1 = System.Drawing.Rectangle.FromLTRB(
                            (int)Math.Round(ll),
                            BoundingBox.Top,
                            (int)Math.Round(rr),
                            BoundingBox.Bottom);
                        if (check(rect1))
                        {
                            result.Add(creator(rect1));
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                // Restarts from the original edges so the rightward pass does not continue from
                // where the leftward pass stopped.
                lt1 = lt;
                rt1 = rt;
                while (true)
                {
                    lt1 += width;
                    rt1 += width;
                    if (lt1 >= min && lt1 <= max && rt1 >= min && rt1 <= max)
                    {
                        var ll = distortionService.GetAbsolutePositionOutsidePX(lt1);
                        var rr = distortionService.GetAbsolutePositionOutsidePX(rt1);
                        var rect1 = System.Drawing.Rectangle.FromLTRB(
                            (int)Math.Round(ll),
                            BoundingBox.Top,
                            (int)Math.Round(rr),
                            BoundingBox.Bottom);
                        if (check(rect1))
                        {
                            result.Add(creator(rect1));
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }

            switch (ShapeType)
            {
                case nqShapeType.Rectangle:
                    createRectangleBased(rect => new nqShapeRectangle(rect));
                    break;
                case nqShapeType.Ellipse:
                    createRectangleBased(rect => new nqShapeEllipse(rect));
                    break;
                default:
                    // Only X is converted to millimetres; Y stays in pixels, and the resulting
                    // Windows.Point values use double coordinates.
                    var pp = PolygonPoints.Select(point => new Windows.Point(distortionService.GetAbsolutePositionOutsideMM(point.X), point.Y));
                    while (true)
                    {
                        // Each pass wraps the previous deferred query, so on the k-th pass
                        // enumerating pp shifts the original points by k steps. Windows.Point is a
                        // struct, so the lambda changes and returns its own copy.
                        pp = pp.Select(pp1 => { pp1.X -= width; return pp1; });
                        // The loop stops as soon as any point leaves [min, max].
                        if (pp.All(pp1 => pp1.X >= min && pp1.X <= max))
                        {
                            // This constructor computes the new polygon's bounding box from the
                            // converted points.
                            var shape1 = new nqShapePolygon(
                                pp.Select(pp1 => new System.Drawing.Point((int)Math.Round(distortionService.GetAbsolutePositionOutsidePX(pp1.X)), (int)(pp1.Y)))
                            );
                            if (check(shape1.BoundingBox))
                            {
                                result.Add(shape1);
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    // Rebuilds the query from the original points so the rightward pass starts
                    // from the shape's own position.
                    pp = PolygonPoints.Select(point => new Windows.Point(distortionService.GetAbsolutePositionOutsideMM(point.X), point.Y));
                    while (true)
                    {
                        pp = pp.Select(pp1 => { pp1.X += width; return pp1; });
                        if (pp.All(pp1 => pp1.X >= min && pp1.X <= max))
                        {
                            var shape1 = new nqShapePolygon(
                                pp.Select(pp1 => new System.Drawing.Point((int)Math.Round(distortionService.GetAbsolutePositionOutsidePX(pp1.X)), (int)(pp1.Y)))
                            );
                            if (check(shape1.BoundingBox))
                            {
                                result.Add(shape1);
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    break;
            }

            return result;
        }
    }
}

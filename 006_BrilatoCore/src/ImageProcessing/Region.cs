/*
 * Records the pixels of an image that equal one exact value as a run-length list inside their
 * bounding box, and can write them back as black pixels or return them as points. The constructor
 * scans the image twice. The first pass finds the box of all matching pixels, clipped horizontally
 * to minX..maxX. The second walks that box row by row and stores alternating run lengths of
 * matching and non-matching pixels. ToImage and ToPoints replay the runs over BoundingBox in the
 * same order, so the box must keep the size the runs were built for; Move shifts only its
 * location.
 */
using System.Drawing;
using System.Collections.Generic;
using System;

namespace Brilato.Core.ImageProcessing
{
    public class Region
    {
        /// <summary>
        /// Runs alternate matching and non-matching pixels and start with a matching run, which is
        /// 0 when the first box pixel does not match, so even indices are matching runs. Runs
        /// continue across row ends: one box row reading M,N,N,M gives [1,2,1].
        /// </summary>
        List<int> rleElements = new List<int>();

        /// <summary>
        /// isGray selects byte pixels addressed through stride, or 32-bit pixels compared as whole
        /// uint values; grayValue must equal the pixel exactly in either case.
        /// </summary>
        public Region(IntPtr sourceImagePointer, int stride, int width, int height, uint grayValue, int minX = 0, int maxX = int.MaxValue, bool isGray=true)
        {
            // The start values are inverted extremes, so the first matching pixel sets all four.
            // With no match, top stays at height and bottom at 0, which gives a box without
            // positive height.
            int top = height, left = width, bottom = 0, right = 0;

            if (isGray)
            {
                unsafe
                {
                    byte* ptr = (byte*)sourceImagePointer;
                    for (var y = 0; y < height; y++)
                    {
                        byte* xptr = ptr;
                        for (var x = 0; x < width; x++)
                        {
                            // The byte is widened for the comparison, so a grayValue above 255
                            // never matches.
                            if (*xptr == grayValue)
                            {
                                if (y < top)
                                    top = y;
                                if (y > bottom)
                                    bottom = y;

                                if (x < left)
                                    left = x;
                                if (x > right)
                                    right = x;
                            }
                            xptr++;
                        }
                        ptr += stride;
                    }
                }

                // FromLTRB takes exclusive right and bottom edges, hence the +1. minX and maxX can
                // only narrow the box: matches at x 3..20 with maxX 10 give Left 3 and Right 11.
                var roi = Rectangle.FromLTRB(Math.Max(minX, left), top, Math.Min(maxX, right) + 1, bottom + 1);

                unsafe
                {
                    // The run pass starts at the box's top-left byte and steps rows by stride,
                    // like the first pass.
                    byte* ptr = (byte*)sourceImagePointer + roi.Top * stride + roi.Left;
                    bool isGrayValue = true;
                    int counter = 0;
                    for (var y = roi.Top; y < roi.Bottom; y++)
                    {
                        byte* xptr = ptr;
                        for (var x = roi.Left; x < roi.Right; x++)
                        {
                            if (*xptr == grayValue)
                            {
                                if (!isGrayValue)
                                {
                                    rleElements.Add(counter);
                                    counter = 0;
                                    isGrayValue = true;
                                }
                                counter++;
                            }
                            else
                            {
                                if (isGrayValue)
                                {
                                    rleElements.Add(counter);
                                    counter = 0;
                                    isGrayValue = false;
                                }
                                counter++;
                            }
                            xptr++;
                        }
                        ptr += stride;
                    }
                    // The last open run is closed after the loop, so the runs add up to the box
                    // area; an empty box leaves the single run [0].
                    rleElements.Add(counter);
                }

                // The box is stored only when it has positive size. Otherwise BoundingBox stays
                // the zero rectangle, IsEmpty is true and the replay loops do nothing.
                if (roi.Right > roi.Left && roi.Bottom > roi.Top)
                    BoundingBox = roi;
            }
            else // Color
            {
                unsafe
                {
                    // In the 32-bit branch, rows advance by width pixels, so the buffer is read as
                    // rows with no padding.
                    uint* ptr = (uint*)sourceImagePointer;
                    for (var y = 0; y < height; y++)
                    {
                        uint* xptr = ptr;
                        for (var x = 0; x < width; x++)
                        {
                            if (*xptr == grayValue)
                            {
                                if (y < top)
                                    top = y;
                                if (y > bottom)
                                    bottom = y;

                                if (x < left)
                                    left = x;
                                if (x > right)
                                    right = x;
                            }
                            xptr++;
                        }
                        ptr += width;
                    }
                }

                var roi = Rectangle.FromLTRB(Math.Max(minX, left), top, Math.Min(maxX, right) + 1, bottom + 1);

                unsafe
                {
                    uint* ptr = (uint*)sourceImagePointer + roi.Top * width + roi.Left;
                    bool isGrayValue = true;
                    int counter = 0;
                    for (var y = roi.Top; y < roi.Bottom; y++)
                    {
                        uint* xptr = ptr;
                        for (var x = roi.Left; x < roi.Right; x++)
                        {
                            if (*xptr == grayValue)
                            {
                                if (!isGrayValue)
                                {
                                    rleElements.Add(counter);
                                    counter = 0;
                                    isGrayValue = true;
                                }
                                counter++;
                            }
                            else
                            {
                                if (isGrayValue)
                                {
                                    rleElements.Add(counter);
                                    counter = 0;
                                    isGrayValue = false;
                                }
                                counter++;
                            }
                            xptr++;
                        }
                        ptr += width;
                    }
                    rleElements.Add(counter);
                }
                if (roi.Right > roi.Left && roi.Bottom > roi.Top)
                    BoundingBox = roi;
            }
               
        }

        public Rectangle BoundingBox { get; set; }

        /// <summary>
        /// Width times Height is computed in int and then widened to long.
        /// </summary>
        public long BoundingBoxSize { get { return BoundingBox.Width * BoundingBox.Height;  } }

        public bool IsEmpty
        {
            get
            {
                return BoundingBox.Width < 1 || BoundingBox.Height < 1;
            }
        }


        /// <summary>
        /// Copy data of the region to an image methode 
        /// </summary>
        public unsafe void ToImage(IntPtr imagePointer, int stride, int width, int height, bool keepOffset=false)
        {
            // With keepOffset the region is written at its box position; otherwise the box's
            // top-left lands on the target's origin. Pixels in matching runs (even i) become 0.
            // The run counter advances for every box pixel, including those skipped for lying
            // outside width and height, so clipping does not shift the runs. The target is
            // addressed as one byte per pixel.
            var box = BoundingBox;  
            byte* ptr = (byte*)imagePointer;
            int i = 0, counter = 0;

            Point start = keepOffset ? box.Location : new Point();
            Point stop = keepOffset ? new Point(box.Right, box.Bottom) : new Point(box.Width, box.Height);

            for (int y = start.Y; y < stop.Y; y++)
            {
                for (int x = start.X; x < stop.X; x++)
                {
                    // When the current run is used up, move on to the next one; a leading
                    // zero-length matching run is passed over at the very first pixel.
                    if (counter == rleElements[i])
                    {
                        i++;
                        counter = 0;
                    }

                    if (((i & 1) == 0) && x >= 0 && y >= 0 && x < width && y < height)
                    {
                        ptr[y * stride + x] = 0;
                    }                    
                    counter++;
                }
            }         
        }


        /// <summary>
        /// Convert the region (mask like image) into points
        /// </summary>
        public  List<Point> ToPoints()
        {
            List<Point> points = new List<Point>();

            // Points use absolute box coordinates, so after Move they are shifted by the same
            // offset.
            var box = BoundingBox;
            int i = 0, counter = 0;

            for (int y = box.Top; y < box.Bottom; y++)
            {
                for (int x = box.Left; x < box.Right; x++)
                {
                    if (counter == rleElements[i])
                    {
                        i++;
                        counter = 0;
                    }

                    if ((i & 1) == 0)
                    {
                        points.Add(new Point(x, y));
                    }                   
                    counter++;
                }
            }
            return points;
        }

        public void Move(Point p)
        {
            var box = BoundingBox;
            // Only the box moves; the runs are relative to it and stay valid.
            BoundingBox = new Rectangle(box.Left + p.X , box.Top + p.Y, box.Width, box.Height);
        }

    }
}

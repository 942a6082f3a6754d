/*
 * Scans a region of a one-byte-per-pixel image and collects the coordinates of pixels whose 3x3
 * neighbourhood gives one of the connectivity numbers chosen at construction. The constructors fix
 * the keys of the result dictionary, and Execute only fills the lists under those keys. For each
 * pixel other than 255 it loads the kernel around the pixel, asks GetConnectivityNumber for the
 * number and records the point if that number is a key.
 */
#region USING_DIRECTIVES

using System;
using System.Collections.Generic;
using System.Drawing;

#endregion

namespace Brilato.Core.ImageProcessing
{
    public class BinaryGetConnectivityPoints : BinaryImageTask
    {
        protected Kernel kernel = new Kernel(3); // creates a 3 x 3 kernel for retrieving values around a pixel

        private Dictionary<ConnectivityNumber, List<Point>> pointsFound =
            new Dictionary<ConnectivityNumber, List<Point>>();

        public BinaryGetConnectivityPoints(ConnectivityNumber connectivityNumberToLookFor)
        {
            pointsFound.Add(connectivityNumberToLookFor, new List<Point>());
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the array holds the same number twice.
        /// </summary>
        public BinaryGetConnectivityPoints(ConnectivityNumber[] connectivityNumbersToLookFor)
        {
            foreach (ConnectivityNumber cn in connectivityNumbersToLookFor)
            {
                pointsFound.Add(cn, new List<Point>());
            }
        }

        public Dictionary<ConnectivityNumber, List<Point>> PointsFound
        {
            get { return pointsFound; }
        }

        /// <summary>
        /// Throws KeyNotFoundException unless Edge was among the numbers given to the constructor.
        /// </summary>
        public List<Point> EdgePoints
        {
            get { return pointsFound[ConnectivityNumber.Edge]; }
        }

        /// <summary>
        /// Uses current values set as defining segment of image to be worked on
        /// </summary>
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
          
            var executionInfo = GetExecutionInfo(width, height);
            var roi = executionInfo.Roi;

            // Emptying the lists first keeps results from accumulating across calls; the keys stay
            // as the constructor set them.
            Clear();

            byte* sourcePointer = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride);
            byte* thisRowPointer;

            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                // Each row restarts at the row base, which advances by stride bytes, so padding
                // bytes past the region are never read as pixels.
                thisRowPointer = sourcePointer;
                for (int x = roi.Left; x < roi.Right; x++)
                {
                    if (*thisRowPointer != 255)
                    {
                        // x and y are absolute image coordinates, passed with width and height so
                        // the kernel can handle neighbours at the image border.
                        kernel.FillBackgroundOnBoundary((IntPtr)thisRowPointer, 1, x, y, stride, width, height);
                        ConnectivityNumber connectivityNumber = GetConnectivityNumber(kernel);

                        // Connectivity numbers that were not requested are dropped.
                        if (pointsFound.ContainsKey(connectivityNumber))
                            pointsFound[connectivityNumber].Add(new Point(x, y));
                    }

                    thisRowPointer++;
                }
                sourcePointer += stride;
            }
        }

        private void Clear()
        {
            foreach(KeyValuePair<ConnectivityNumber, List<Point>> kvp in pointsFound)
            {
                kvp.Value.Clear();
            }
        }


    }
}

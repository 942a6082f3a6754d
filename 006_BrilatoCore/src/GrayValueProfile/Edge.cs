/*
 * Holds one edge found in a gray-value profile: the index span it covers, the mean gray value
 * before and after it, and a position. Distance is the only value callers can change. Length,
 * Amplitude and IsFalling are computed from the stored values on every read.
 */
using System;

namespace Brilato.Core.GrayValueProfile
{
    public class Edge 
    {
        private int startIndex;
        private int stopIndex;
        private double grayValueAverageBefore;
        private double grayValueAverageAfter;
        private double position;

        public Edge(int startIndex, int stopIndex, double grayValueAverageBefore, double grayValueAverageAfter,
            double position)
        {
            this.startIndex = startIndex;
            this.stopIndex = stopIndex;
            this.grayValueAverageBefore = grayValueAverageBefore;
            this.grayValueAverageAfter = grayValueAverageAfter;
            this.position = position;
            // NaN marks a distance that has not been set yet; NaN compares false with every
            // number, so test it with double.IsNaN.
            Distance = Double.NaN;
        }

        public int StartIndex
        {
            get { return startIndex; }
        }

        public int StopIndex
        {
            get { return stopIndex; }
        }

        public double GrayValueAverageBefore
        {
            get { return grayValueAverageBefore; }
        }

        public double GrayValueAverageAfter
        {
            get { return grayValueAverageAfter; }
        }

        public double Position
        {
            get { return position; }
        }

        public double Distance { get; set; }

        public int Length
        {
            get { return stopIndex - startIndex; }
        }

        /// <summary>
        /// Before minus after: with 200 before and 50 after the amplitude is 150 and IsFalling is
        /// true; equal averages give 0, which counts as not falling.
        /// </summary>
        public double Amplitude
        {
            get { return grayValueAverageBefore - grayValueAverageAfter; }
        }

        public bool IsFalling
        {
            get { return Amplitude > 0.0; }
        }
    }
}

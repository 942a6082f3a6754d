using System;
using System.Collections.Generic;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// Detects continuous, non broken, lines (with a minimum length defined through line quality) within the given task roi. The target image is not changed. Be aware that
    /// there is no "consecutive" detection. All lines must be detected within the same horizontal/vertical line.
    /// 
    /// The line with the largest index is always the last one or equal and line with the smallest index is always the first one or lower
    /// The result is always stored and can be accessed after calling Run().
    /// 
    /// For optimal performance, the ROI should be smaller than the lines (in opposite direction) to detect.
    /// </summary>
    public class BinaryContinuousLineDetector : BinaryImageTask
    {
        [Flags]
        public enum PassageDetectionModes { Horizontal = 0b01, Vertical = 0b10, Both = 0b11 }

        /// <summary>
        /// Specify which passage should be detected
        /// </summary>
        public PassageDetectionModes Mode { get; set; } = PassageDetectionModes.Both;
        /// <summary>
        /// The minimum percentage of the ROI length in the opposite direction of the line which must be reached by length of a detected passage (value between 0 and 1)
        /// </summary>
        public double MinimumQualityPercentage { get; set; } = 0.95; // 5% less than 100% quality is acceptable
        public List<Match> HorizontalMatches { get; private set; } = new List<Match>();
        public List<Match> VerticalMatches { get; private set; } = new List<Match>();
        public bool HasHorizontalMatches => HorizontalMatches.Count > 0; 
        public bool HasVerticalMatches => VerticalMatches.Count > 0;
        public int FirstNonContinousVertical { get; private set; }
        public int LastNonContinousVertical { get; private set; }
        /// <summary>
        /// Horizontal and vertical passes reuse the same counters, so they are reset between the
        /// passes.
        /// </summary>
        public override unsafe void Execute(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            HorizontalMatches.Clear();
            VerticalMatches.Clear();            

            // preliminaries            
            ExecutionInfo info = GetExecutionInfo(width, height);
            Rectangle roi = info.Roi;
            int numberOfGoodConsecativePixelRows = 0;
            int currentNumberOfGoodPixelsWidth;
            int lastGoodColumn = -1;
            // Truncated toward zero. For example, a 101-pixel ROI with 0.95 needs 95 non-white
            // pixels.
            int minRoiWidth = (int) (roi.Width * MinimumQualityPercentage);
            int minRoiHeight = (int)(roi.Height * MinimumQualityPercentage);
            // Both start at roi.Left. FirstNonContinousVertical is moved only at the first failing
            // column, by the number of good columns before it.
            FirstNonContinousVertical = LastNonContinousVertical = roi.Left;

            // get pointers
            byte* ptrSource = info.GetStartPointer((byte*)sourceImagePointer, stride);
            {
                byte* ptrCurrent = ptrSource;

                // run
                numberOfGoodConsecativePixelRows = 0;

                if(Mode.HasFlag(PassageDetectionModes.Horizontal))
                {
                    for (int y = roi.Top; y < roi.Bottom; y++)
                    {
                        var isLastLine = false;

                        // check complete row

                        currentNumberOfGoodPixelsWidth = 0;
                        byte* ptrSourceAdd = ptrCurrent;
                        for (int x = roi.Left; x < roi.Right; x++)
                        {
                            // hit determination for measuring width, temp, and spike detection

                            if (*ptrSourceAdd != 255) // is True or black (0)
                            {
                                currentNumberOfGoodPixelsWidth++;
                            }

                            ptrSourceAdd++;
                        }

                        // is row is good, add
                        if (currentNumberOfGoodPixelsWidth >= minRoiWidth)
                        {
                            numberOfGoodConsecativePixelRows++;
                            // Despite the name, this holds the row index y in the horizontal pass.
                            lastGoodColumn = y;

                            // anable detection of lines that end at then end of image
                            if (y == roi.Bottom - 1)
                            {
                                isLastLine = true;
                            }
                        }
                        // check if row is not good, close the consecutive rows and add elements above threshold MinConsecativePixels.
                        else if (numberOfGoodConsecativePixelRows > 0)
                        {
                            // A failing row closes the current run. The match is recorded with the
                            // last good row and the run length.
                            isLastLine = true;
                        }

                        if (isLastLine) // only for finished lines
                        {
                            HorizontalMatches.Add(
                                new Match()
                                {
                                    FinalPosition = lastGoodColumn,
                                    NumberOfConsecutiveMatches = numberOfGoodConsecativePixelRows
                                    
                                });
                            numberOfGoodConsecativePixelRows = 0; // at this stage because prior to here it adds	
                        }


                        ptrCurrent += stride;
                    }

                }                

                if (Mode.HasFlag(PassageDetectionModes.Vertical))
                {
                    lastGoodColumn = -1;
                    ptrCurrent = ptrSource;
                    bool firstNonContinuousFound = false;

                    numberOfGoodConsecativePixelRows = 0;

                    // vertical colunm passage-way detection 
                    for (int x = roi.Left; x < roi.Right; x++)
                    {
                        // check complete row

                        currentNumberOfGoodPixelsWidth = 0;
                        byte* ptrSourceAdd = ptrCurrent;
                        for (int y = roi.Top; y < roi.Bottom; y++)
                        {
                            // hit determination for measuring widht, temp, and spike detection

                            if (*ptrSourceAdd != 255) // is True or black (0)
                            {
                                currentNumberOfGoodPixelsWidth++;
                            }

                            ptrSourceAdd += stride;
                        }

                        // is row is good, add
                        if (currentNumberOfGoodPixelsWidth >= minRoiHeight)
                        {
                            numberOfGoodConsecativePixelRows++;
                            lastGoodColumn = x;
                        }
                        // check if row is not good, close the consecutive rows and add elements above threshold MinConsecativePixels.
                        else
                        {
                            // Every failing column updates the last position, so after the loop it
                            // holds the rightmost non-continuous column.
                            LastNonContinousVertical = x;
                            if (!firstNonContinuousFound)
                            {
                                firstNonContinuousFound = true;
                                FirstNonContinousVertical += numberOfGoodConsecativePixelRows;
                            }

                            if (lastGoodColumn >= 0)
                            {
                                VerticalMatches.Add(
                                    new Match()
                                    {
                                        FinalPosition = lastGoodColumn,
                                        NumberOfConsecutiveMatches = numberOfGoodConsecativePixelRows
                                    });
                                numberOfGoodConsecativePixelRows = 0; // at this stage because prior to here it adds	
                                lastGoodColumn = -1; // for ready
                            }
                        }


                        ptrCurrent++;
                    }
                    // A run that reaches the right edge of the ROI has no failing column after it,
                    // so it is closed here.
                    if (lastGoodColumn >= 0)
                    {
                        VerticalMatches.Add(
                                   new Match()
                                   {
                                       FinalPosition = lastGoodColumn,
                                       NumberOfConsecutiveMatches = numberOfGoodConsecativePixelRows
                                   });
                        numberOfGoodConsecativePixelRows = 0; // at this stage because prior to here it adds	
                    }
                }  
            }
        }
    }
}

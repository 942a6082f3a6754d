/*
 * Draws a GrayValueProfile1D into a rectangle on a Graphics. DrawBackgroundImage paints the
 * profile values as a gray or color strip stretched over the area. Draw plots one channel as a
 * curve with value labels, and can also mark edges and the gray averages on each side of them.
 * Both read the profile through GetChannelPointer and GetEdges, so they show the result of the
 * last Process call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Native;
using JetBrains.Annotations;
using TubeContracts.Enums;

namespace Brilato.Core.GrayValueProfile
{
  /// <summary>
  /// Defines a simple painter for GrayValueProfile (buffer) classes.
  /// </summary>
  public class GrayValueProfile1DPainter
  {
    private readonly GrayValueProfile1D profile;

    public GrayValueProfile1DPainter(GrayValueProfile1D profile)
    {
      this.profile = profile;
    }

    private static Font Font => new Font("Courier New", 12, FontStyle.Bold);

    /// <summary>
    /// Each pixel column takes the value of the element it maps to, so every row is identical. With
    /// 100 elements on 400 pixels the factor is 4, and pixel 9 shows element 2.
    /// </summary>
    public unsafe void DrawBackgroundImage(
      Graphics graphics,
      Rectangle clientRectangle,
      bool showGrayLevel)
    {
      if (graphics == null)
        throw new ArgumentNullException(nameof(graphics));

      int numberOfElements = this.profile.NumberOfElements;
      double widthFactor = clientRectangle.Width / (double) numberOfElements;

      using (var backgroundBitmap = new Bitmap(clientRectangle.Width, clientRectangle.Height,
        System.Drawing.Imaging.PixelFormat.Format32bppArgb))
      {
        BitmapData backgroundBitmapData = backgroundBitmap.LockBits(
          clientRectangle,
          ImageLockMode.WriteOnly,
          backgroundBitmap.PixelFormat);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

        for (int y = 0; y < clientRectangle.Height; y++)
        {
          // Stride is in bytes, so dividing it by 4 gives the row offset in ints.
          int* ptrBackground = (int*)backgroundBitmapData.Scan0.ToPointer() +
                               y * backgroundBitmapData.Stride / 4;
          int* ptrGray = (int*) this.profile.GetChannelPointer(GrayValueProfileChannelIndex.Gray).ToPointer();
          int* ptrRed = (int*) this.profile.GetChannelPointer(GrayValueProfileChannelIndex.Red).ToPointer();
          int* ptrGreen = (int*) this.profile.GetChannelPointer(GrayValueProfileChannelIndex.Green).ToPointer();
          int* ptrBlue = (int*) this.profile.GetChannelPointer(GrayValueProfileChannelIndex.Blue).ToPointer();

          for (int x = 0; x < clientRectangle.Width; x++)
          {
            // The mapped index is clamped so it never falls outside the profile.
            int xValue = (int) Math.Max(0.0, Math.Min(numberOfElements - 1, x / widthFactor));

            // Both branches start from opaque alpha: 255 << 24 in the gray branch, and -16777216,
            // the same bits as an int, in the color branch. Each channel value fills one byte, so
            // it has to lie in 0 to 255.
            if (showGrayLevel)
            {
              const int BACKGROUND_ALPHA = 255;
              *ptrBackground = BACKGROUND_ALPHA << 24;

              int plotValue = ptrGray[xValue];
              *ptrBackground += plotValue << 16;
              *ptrBackground += plotValue << 8;
              *ptrBackground += plotValue;
            }
            else
            {
              *ptrBackground = -16777216;
              int plotR = ptrRed[xValue];
              *ptrBackground += plotR << 16;
              int plotG = ptrGreen[xValue];
              *ptrBackground += plotG << 8;
              int plotB = ptrBlue[xValue];
              *ptrBackground += plotB;
            }

            ptrBackground++;
          }
        }

        backgroundBitmap.UnlockBits(backgroundBitmapData);
        graphics.DrawImage(backgroundBitmap, 0, 0);
      }
    }

    /// <summary>
    /// Plots the chosen channel as a polyline, with 0 at the bottom and 255 at the top of
    /// clientRectangle, using one segment per pixel column.
    /// </summary>
    public unsafe void Draw(
      Graphics graphics,
      Rectangle clientRectangle,
      GrayValueProfileChannelIndex channelIndex,
      Pen pen,
      Pen edgePen,
      bool drawGrayValues = true,
      bool drawEdges = false,
      bool drawAverages = false)
    {
      if (graphics == null)
        throw new ArgumentNullException(nameof(graphics));

      if (pen == null)
        throw new ArgumentNullException(nameof(pen));

      if (edgePen == null)
        throw new ArgumentNullException(nameof(edgePen));

      // for image paint, use 'drawRect' for paint and 'roi' for calculation
      double drawFactorX = clientRectangle.Width / (double)profile.NumberOfElements;
      double drawFactorY = clientRectangle.Height / 255.0;

      if (drawGrayValues)
      {
        int* ptr = (int*)profile.GetChannelPointer(channelIndex).ToPointer();
        int drawY = clientRectangle.Top + (clientRectangle.Bottom - (int)Math.Round(*ptr * drawFactorY));
        // xPre starts at 0, so the first segment starts at the left edge of the graphics area.
        int xPre = 0;
        int xCurrent = 0;
        bool first = false;

        for (int x = clientRectangle.Left; x < clientRectangle.Right; x++)
        {
          // Maps the pixel column to a profile element, clamped to the last element.
          int plotIndex = Math.Max(0, Math.Min(this.profile.NumberOfElements - 1, (int)(x / drawFactorX)));
          int plotValue = ptr[plotIndex];

          int drawYNext = clientRectangle.Top + (clientRectangle.Bottom - (int)Math.Round(plotValue * drawFactorY));
          graphics.DrawLine(pen, new Point(xPre, drawY), new Point(x, drawYNext));

          // Labels are written where the plotted element changes. Whether any are written is
          // decided once, at the first change, and only when element 0 covers more than 30 pixels.
          // For example, 10 elements on 400 pixels first change at x = 40, so they get labels.
          if (plotIndex != xCurrent)
          {
            if (xCurrent == 0)
            {
              first = x > 30;
              if (first)
              {
                graphics.DrawString((*ptr).ToString("000"), Font, pen.Brush, new Point(3, Math.Max(0, drawYNext - 15)));
              }
            }

            if (first)
            {
              graphics.DrawString(plotValue.ToString("000"), Font, pen.Brush, new Point(x + 3, Math.Max(0, drawYNext - 15)));
            }

            xCurrent = plotIndex;
          }

          drawY = drawYNext;
          xPre = x;
        }
      }
      
      // Edges are read until the first null slot, which follows the last found edge.
      var edgesToDraw = this.profile.GetEdges();
      int rightStart = 0;
      double position = 0.0;
      int numberOfEdges = profile.NumberOfEdges;

      for (int i = 0; i < edgesToDraw.Length; i++)
      {
        var currentEdge = edgesToDraw[i];
        if (currentEdge == null)
          break;

        if (drawEdges)
        {
          int edgePosition = (int)Math.Round(currentEdge.Position * drawFactorX);
          graphics.DrawLine(edgePen, new Point(edgePosition, 0), new Point(edgePosition, clientRectangle.Height));

          // Labels alternate between the top and the bottom so neighbouring edge labels do not
          // overlap.
          int drawPos = (i % 2) == 0 ? 5 : clientRectangle.Height - 25;

          // Shows the distance to the previous edge; the first edge shows its own position,
          // because position starts at 0.
          graphics.DrawString(
            (currentEdge.Position - position).ToString("N3"),
            Font,
            edgePen.Brush,
            new Point(edgePosition + 3, drawPos));
          position = currentEdge.Position;
        }

        // Each edge draws three segments. The first is level GrayValueAverageBefore from the
        // previous segment's end to StartIndex, then a ramp from StartIndex to StopIndex. The last
        // is level GrayValueAverageAfter up to the next edge's StartIndex, or to the right side
        // for the last edge.
        if (drawAverages)
        {
          int leftAverage =
            clientRectangle.Top +
            (clientRectangle.Bottom - (int) Math.Round(currentEdge.GrayValueAverageBefore * drawFactorY));
          int rightAverage =
            clientRectangle.Top +
            (clientRectangle.Bottom - (int) Math.Round(currentEdge.GrayValueAverageAfter * drawFactorY));

          int temp = rightStart;
          rightStart = (int)Math.Round(currentEdge.StartIndex * drawFactorX);
          graphics.DrawLine(
            pen,
            new Point(temp, leftAverage),
            new Point(rightStart, leftAverage));

          temp = rightStart;
          rightStart = (int)Math.Round(currentEdge.StopIndex * drawFactorX);
          graphics.DrawLine(
            pen,
            new Point(temp, leftAverage),
            new Point(rightStart, rightAverage));

          temp = rightStart;
          // numberOfEdges - 1 is the last non-null slot, so edgesToDraw[i + 1] is read only while
          // another edge follows.
          rightStart = i == (numberOfEdges - 1) ? clientRectangle.Width
                       : (int)Math.Round(edgesToDraw[i + 1].StartIndex * drawFactorX);
          graphics.DrawLine(
            pen,
            new Point(temp, rightAverage),
            new Point(rightStart, rightAverage));
        }
      }
    }
  }
}

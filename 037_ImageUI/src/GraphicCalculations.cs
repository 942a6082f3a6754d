using System.Collections.Generic;

namespace ImageUI
{
    public static class GraphicCalculations
    {
        /// <summary>
        /// Connects the drawn line to the detected lines nearby: each end point of the line moves
        /// to the closest end point of another line, if one lies within maxDistance pixels. With
        /// none that close, the line comes back unchanged.
        /// </summary>
        public static LineStruct ConnectToClosestLine(LineStruct line, List<LineStruct> lines, int maxDistance)
        {
            var result = line;
            SnapToClosestEndPoint(ref result.X1, ref result.Y1, line, lines, maxDistance);
            SnapToClosestEndPoint(ref result.X2, ref result.Y2, line, lines, maxDistance);
            return result;
        }

        private static void SnapToClosestEndPoint(ref int x, ref int y, LineStruct line, List<LineStruct> lines, int maxDistance)
        {
            long best = (long)maxDistance * maxDistance;
            int bestX = x, bestY = y;
            foreach (var other in lines)
            {
                if (other == line)
                {
                    continue;
                }
                foreach (var (ox, oy) in new[] { (other.X1, other.Y1), (other.X2, other.Y2) })
                {
                    long dx = ox - x, dy = oy - y;
                    long d = dx * dx + dy * dy;
                    if (d <= best)
                    {
                        best = d;
                        bestX = ox;
                        bestY = oy;
                    }
                }
            }
            x = bestX;
            y = bestY;
        }
    }
}

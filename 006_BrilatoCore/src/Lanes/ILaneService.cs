/*
 * Lane management contract: counts, view, inspection and web lane arrays, a LanesChanged event,
 * and rebuilding lanes from a count, a uniform millimetre width, or per-lane widths.
 */
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;

namespace Brilato.Core.Lanes
{
    public interface ILaneService
    {
        event EventHandler<bool> LanesChanged;
        int LaneCount { get; }
        int LaneDividerCount { get; }
        ILaneDivider GetViewLaneDivider(int index);
        ILane[] GetViewLanes();
        ILane[] GetInspectionLanes();
        IWebLane[] GetWebLanes();
        void SetLanes(int count);
        void SetLanes(int count, double widthMM);
        void SetLanes(double left, IEnumerable<double> widthsMM);
    }
}

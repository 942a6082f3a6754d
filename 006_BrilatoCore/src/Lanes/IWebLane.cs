/*
 * Extends a lane with its left edge, right edge and width in millimetres.
 */
using JalbeNix.ServiceRegistry;
using Brilato.Core.Lanes;
using TubeContracts.Events;
using TubeContracts.Structs;

namespace Brilato.Core.Lanes
{
    public interface IWebLane : ILane
    {
        double LeftMM { get; }
        double RightMM { get; }
        double WidthMM { get; }
    }
}

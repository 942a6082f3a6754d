/*
 * Describes one lane by index, camera-pixel left and right edges and width, with a settable
 * enabled flag.
 */
using JalbeNix.ServiceRegistry;
using Brilato.Core.Lanes;
using System;
using TubeContracts.Events;
using TubeContracts.Structs;

namespace Brilato.Core.Lanes
{
    public interface ILane
    {
        int Index { get; }
        int LeftCam { get; }
        int RightCam { get; }

        int WidthCam { get; }

        bool Enabled { get; set; }
    }
}

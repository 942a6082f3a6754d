/*
 * Describes a lane divider with settable camera and screen positions, a read-only millimetre
 * position, a move-together flag and removal.
 */
using JalbeNix.ServiceRegistry;
using Brilato.Core.Lanes;
using TubeContracts.Events;
using TubeContracts.Structs;

namespace Brilato.Core.Lanes
{
    public interface ILaneDivider
    {
        int Cam { get; set; }
        double MM { get; }

        int Screen { get; set; }

        bool MoveTogether { get; set; }

        void Remove();
    }
}

/*
 * One lane boundary, positioned in several coordinate spaces: Reference, UndistortedReference and
 * Screen as pixels, and MM as a read-only double.
 */
using TubeContracts;
using TubeContracts.Inspection;

namespace JalbeNix.ServiceRegistry
{
    public interface ILaneDivider
    {
        int Reference { get; set; }

        int UndistortedReference { get; set; }

        double MM { get; }

        int Screen { get; set; }

        bool MoveTogether { get; set; }

        bool MoveWeb { get; set; }

        void Remove();

        void ForceRefresh();
    }
}

using System;
using TubeContracts.Imaging;
using TubeContracts.Inspection;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Lane layout in three coordinate systems: millimetres, camera pixels and screen pixels.
    /// </summary>
    public interface ILaneService
    {
        /// <summary>
        /// The bool argument travels with every change; LanesChangeFinalized follows once editing
        /// ends.
        /// </summary>
        event EventHandler<bool> LanesChanged;
        
        event Action LanesChangeFinalized;

        double MinLaneWidthMM { get; }

        double MinLeftMM { get; }

        double MaxRightMM { get; }

        int MinLeftCam { get; }

        int MaxRightCam { get; }

        int MinLeftScreen { get; }

        int MaxRightScreen { get; }

        int LaneCount { get; }

        int LaneDividerCount { get; }

        /// <summary>
        /// Returns an <see cref="ILaneDivider"/> at the given index. 
        /// *WARNING*  Only valid if ISnapshotLaneService is NOT registered. The snapshot lanes should be used by ActiveInspection. 
        /// Idexes start from the innermost lane boundary to the outter-most lane boundary
        /// </summary>
        ILaneDivider GetViewLaneDivider(int index);

        /// <summary>
        /// Returns all the view lanes. Should be  used for the View. 
        /// *WARNING*  Only useful if ISnapshotLaneService is NOT registered. Otherwise it will return new instances of lanes every time. 
        /// /// </summary>
        ILane[] GetViewLanes();

        /// <summary>
        /// Returns all the inspection lanes. Should be used for all inspection. 
        /// *WARNING* Only useful if the ISnapshotLaneService is NOT registered. Otherwise it will return new instances of lanes every time. 
        /// /// </summary>
        ILane[] GetInspectionLanes();

        /// <summary>
        /// Returns all webLanes. 
        /// </summary>
        IWebLane[] GetWebLanes();

        /// <summary>
        /// Overloads build lanes from a count, equal widths, explicit positions or web lanes.
        /// </summary>
        void SetLanes(int count);

        void SetLanes(int count, double widthMM);

        void SetLanes(int count, double leftMM, double widthMM);

        /// <summary>
        /// Screen positions; webRight defaults to int.MaxValue so the right web edge is unbounded.
        /// </summary>
        void SetLanes(
            System.Collections.Generic.IEnumerable<int> positionsView,
            bool rotated = false,
            int webLeft = 0,
            int webRight = int.MaxValue);

        void SetLanes(double left, System.Collections.Generic.IEnumerable<double> widthsMM);

        void SetLanes(IWebLane[] lanes);

        void ClearLanes();

        /// <summary>
        /// Clamps a requested move so lanes stay inside the allowed range.
        /// </summary>
        double LimitMoveDistanceMM(double dist);

        /// <summary>
        /// Bit i set means lane i is enabled, so at most 32 lanes can be represented.
        /// </summary>
        uint EnabledLanesMask { get; }

        double LeftMM { get; }

        double RightMM { get; }

        double LeftScreen { get; }

        double RightScreen { get; }

        double RightCam { get; }

        double LeftCam { get; }
    }
}

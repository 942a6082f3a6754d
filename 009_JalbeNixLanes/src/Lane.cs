/*
 * Models one lane as a node in a doubly linked chain. Only the first lane keeps an absolute left
 * edge in mm; each later lane's left is derived from its predecessor's left plus width, so moving
 * a boundary means trading width between neighbours. Camera-pixel positions come from the
 * distortion service, and screen positions scale those by UserControlScale; when the axes are not
 * equally oriented, the camera-left edge is the mm-right edge. Each effective change raises
 * LaneChanged unless notification is switched off during a compound update, and removing a divider
 * rebuilds the whole chain through the owner's SetLanes.
 */
using JalbeNix.ServiceRegistry;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace JalbeNix.Lanes
{
    /// <summary>
    /// API for lanes, dividers and scaling between WPF coordinates and camera pixel coordinates
    /// </summary>
    [DebuggerDisplay("Index={Index}, LeftMM={LeftMM}, WidthMM={WidthMM}, LeftCam={LeftCam}, WidthCam={WidthCam}")]
    public class Lane : IWebLane, ILane
    {
        /// <summary>
        /// Supplies the width and position limits used by the setters and rebuilds the chain in
        /// Remove.
        /// </summary>
        private readonly LaneService m_Owner;

        private readonly int m_Index;
        private double m_LeftMM;
        private double m_WidthMM;
        private readonly Lane m_Previous;
        /// <summary>
        /// Not set by this lane; the constructor of the following lane links itself in here.
        /// </summary>
        private Lane m_Next;

        public bool Enabled
        {
            get => m_Enabled;
            set
            {
                bool found = false;
                if (!value)
                {
                    //disable only possible if neighbors still have enabled lanes
                    for (Lane l = m_Previous; l != null; l = l.m_Previous)
                    {
                        if (l.Enabled)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        for (Lane l = m_Next; l != null; l = l.m_Next)
                        {
                            if (l.Enabled)
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                    // if the last enabled lane was just disabled then the current lane stays enabled
                    if (!found)
                    {
                        value = true;
                    }
                }

                // When the last enabled lane refuses to be disabled, value already equals
                // m_Enabled here, so no event fires.
                if (m_Enabled != value)
                {
                    m_Enabled = value;
                    FireLaneChanged();
                }
            }
        }

        internal ILaneDividerSettings Settings => m_Owner.LaneDividerSettings;

        /// <summary>
        /// Notifies all other lanes about changes.
        /// </summary>
        internal event Action LaneChanged = () => { /* make sure it's never null*/ };
        /// <summary>
        /// Writing this field directly skips both the keep-one-enabled rule and the LaneChanged
        /// event.
        /// </summary>
        internal bool m_Enabled = true;

        /// <summary>
        /// Cleared around nested width changes in the LeftMM setter so that a boundary move raises
        /// one event instead of one per lane.
        /// </summary>
        private bool m_NotificationEnabled = true;
        /// <summary>
        /// Resolved from the service registry once per lane, at construction.
        /// </summary>
        private readonly IDistortionService m_DistortionService = Services[ServiceType.DistortionService] as IDistortionService;

        public Lane(LaneService owner, double leftMM, double widthMM, bool enabled = true)
        {
            m_Owner = owner;
            // The first lane has index 0 and is the only one whose m_LeftMM is used.
            m_Index = 0;
            m_LeftMM = leftMM;
            m_WidthMM = widthMM;
            m_Enabled = enabled;
        }

        public Lane(LaneService owner, Lane previous, double widthMM, bool enabled = true)
        {
            m_Owner = owner;
            // Indexes run consecutively from the first lane, which LaneCount relies on; m_LeftMM
            // stays unset because LeftMM is derived from the predecessor.
            m_Index = previous.Index + 1;
            m_WidthMM = widthMM;
            m_Previous = previous;
            m_Previous.m_Next = this;
            m_Enabled = enabled;
        }

        public int Index => m_Index;
        /// <summary>
        /// Decides whether camera-left maps to the mm-left or the mm-right edge in the pixel
        /// properties below.
        /// </summary>
        public bool EquallyOriented => m_DistortionService.EquallyOriented;

        /// <summary>
        /// Dividers are numbered 0 to LaneCount, from the first lane's left edge to the last lane's
        /// right edge. Widths and enabled flags are snapshotted, one entry is dropped or merged,
        /// and the owner rebuilds the chain. Example with left 10 and widths 100, 50, 80: divider 0
        /// gives left 110 with 50, 80; divider 3 gives 100, 50; divider 1 gives 150, 80, enabled if
        /// either merged lane was. With a single lane nothing is removed.
        /// </summary>
        public void Remove(int dividerIndex, bool rotated = false)
        {
            if (LaneCount > 1)
            {
                Lane current = FirstLane;
                double leftMM = current.m_LeftMM;
                var widthEnabled =
                    new List<(double widthMM, bool enabled)> {(current.m_WidthMM, current.m_Enabled)};

                while (current.m_Next != null)
                {
                    current = current.m_Next;
                    widthEnabled.Add((current.m_WidthMM, current.m_Enabled));
                }

                // The rotated flag and a descending camera order each mirror the index, so when
                // both hold they cancel.
                if (rotated)
                {
                    dividerIndex = LaneCount - dividerIndex;
                }

                // handle rotation of the snapshot
                if (FirstLane.LeftCam > LastLane.LeftCam)
                {
                    dividerIndex = LaneCount - dividerIndex;
                }

                if (dividerIndex == 0)
                {
                    leftMM += widthEnabled[0].widthMM;
                    widthEnabled.RemoveAt(0);
                }
                else if (dividerIndex == LaneCount)
                {
                    widthEnabled.RemoveAt(widthEnabled.Count - 1);
                }
                else
                {
                    //merge this lane with its right neighbor
                    widthEnabled[dividerIndex - 1] = 
                        ( widthEnabled[dividerIndex - 1].widthMM + widthEnabled[dividerIndex].widthMM, 
                        widthEnabled[dividerIndex - 1].enabled || widthEnabled[dividerIndex].enabled);
                    //remove right lane
                    widthEnabled.RemoveAt(dividerIndex);
                }
                m_Owner.SetLanes(leftMM, widthEnabled);
            }
        }

        public double LeftMM
        {
            set
            {
                // The first lane moves its left edge and keeps its right edge fixed. The move is
                // clamped so the width stays at least the owner's minimum and the left edge at
                // least MinLeftMM. Example with left 10, width 100, minimum 20: setting 95 asks
                // for a change of 85, which would leave a width of 15, so the change becomes 80,
                // giving left 90 and width 20.
                if (m_Index == 0)
                {
                    if (m_LeftMM != value)
                    {
                        double changeMM = value - m_LeftMM;
                        if (m_WidthMM - changeMM < m_Owner.MinLaneWidthMM)
                        {
                            changeMM = m_WidthMM - m_Owner.MinLaneWidthMM;
                        }
                        if (m_LeftMM + changeMM < m_Owner.MinLeftMM)
                        {
                            changeMM = m_Owner.MinLeftMM - m_LeftMM;
                        }
                        m_WidthMM -= changeMM;
                        m_LeftMM += changeMM;
                        FireLaneChanged();
                    }
                }
                else
                {
                    // Any other lane's left edge is the previous lane's right edge, so it grows
                    // the previous lane and shrinks this one by the same amount, keeping this
                    // lane's right edge and every later lane in place.
                    double oldLeftMM = LeftMM;
                    if (oldLeftMM != value)
                    {
                        double changeMM = value - oldLeftMM;
                        if (WidthMM - changeMM < Settings.MinLaneWidthMM)
                        {
                            changeMM = WidthMM - Settings.MinLaneWidthMM;
                        }

                        m_Previous.m_NotificationEnabled = false;
                        double previousWidthMM = m_Previous.WidthMM;
                        m_Previous.WidthMM += changeMM;
                        // The previous lane's WidthMM setter may clamp, so the change actually
                        // applied is re-read before this lane shrinks by that amount.
                        changeMM = m_Previous.WidthMM - previousWidthMM;
                        m_Previous.m_NotificationEnabled = true;

                        m_NotificationEnabled = false;
                        WidthMM -= changeMM;
                        m_NotificationEnabled = true;

                        // One event covers the whole move, and none fires if clamping left the
                        // boundary where it was.
                        if (oldLeftMM != LeftMM)
                        {
                            FireLaneChanged();
                        }
                    }
                }
            }

            // Recursion walks back to the first lane, so the cost grows with the index.
            get => m_Index == 0 ? m_LeftMM : m_Previous.LeftMM + m_Previous.WidthMM;
        }

        // moves all lanes and the lane boundaries
        public void MoveAllLanesMM(double distance)
        {
            // Only the first lane's m_LeftMM is written; every other edge derives from it, so the
            // whole chain shifts.
            Lane currentLane = FirstLane;

            double left = currentLane.LeftMM + distance;

            //don't go below minimum
            double minLeftMM = m_DistortionService.GetAbsolutePositionOutsideMM(0);
            double maxLeftMM = m_DistortionService.GetAbsolutePositionOutsideMM(Settings.StripeWidthTotalNumberOfUsedPixels);
            // The mm positions of pixel 0 and of the last used pixel are sorted because the
            // mapping may run in either direction.
            double currentMinLeftMM = Math.Min(minLeftMM, maxLeftMM);
            double currentMaxLeftMM = Math.Max(minLeftMM, maxLeftMM);

            if (left < currentMinLeftMM) left = currentMinLeftMM;

            //don't go above maximum
            if (left > currentMaxLeftMM) left = currentMaxLeftMM;

            // A leftward move is limited only by the minimum; a rightward one is also cut so the
            // last lane's right edge stays within the maximum. Example with left 10, distance 30,
            // maximum 500 and last right edge 490: a delta of 30 would put the right edge at 520,
            // so delta becomes 10 and left becomes 20.
            if (left <= currentLane.m_LeftMM)
            {
                currentLane.m_LeftMM = left;
            }
            else
            {
                //calculate actual distance
                double delta = left - currentLane.m_LeftMM;
                //care about maximum
                double rightMM = LastLane.RightMM + delta;

                if (rightMM > currentMaxLeftMM)
                {
                    delta -= rightMM - currentMaxLeftMM;
                }
                currentLane.m_LeftMM += delta;
            }
            // The event is raised through this lane's LaneChanged, whichever lane the call came
            // through.
            FireLaneChanged();
        }

        public double WidthMM
        {
            get => m_WidthMM;

            set
            {
                // Clamped first to the owner's minimum width, then so the right edge does not pass
                // MaxRightMM; the second comparison skips the event when clamping lands back on
                // the old width.
                if (m_WidthMM != value)
                {
                    if (value < m_Owner.MinLaneWidthMM)
                    {
                        value = m_Owner.MinLaneWidthMM;
                    }

                    if (LeftMM + value > m_Owner.MaxRightMM)
                    {
                        value = m_Owner.MaxRightMM - LeftMM;
                    }

                    if (value != m_WidthMM)
                    {
                        m_WidthMM = value;
                        FireLaneChanged();
                    }
                }
            }
        }

        public double RightMM => LeftMM + WidthMM;

        public int LeftCam
        {
            // The left pixel edge is the mm-left edge when equally oriented and the mm-right edge
            // otherwise; the getter mirrors this choice and rounds to the nearest pixel.
            set
            {
                if (EquallyOriented)
                {
                    SetLeftMM(value);
                }
                else
                {
                    SetRightMM(value);
                }
            }
            get => EquallyOriented
                ? (int)Math.Round(m_DistortionService.GetAbsolutePositionOutsidePX(LeftMM))
                : (int)Math.Round(m_DistortionService.GetAbsolutePositionOutsidePX(RightMM));
        }

        /// <summary>
        /// Made absolute so it is never negative, whichever edge maps to the smaller pixel.
        /// </summary>
        public int WidthCam => Math.Abs(RightCam - LeftCam);

        public int RightCam
        {
            set
            {
                int current = RightCam;
                if (value != current)
                {
                    if (EquallyOriented)
                    {
                        SetRightMM(value);
                    }
                    else
                    {
                        SetLeftMM(value);
                    }
                }
            }
            get => EquallyOriented
                ? (int)Math.Round(m_DistortionService.GetAbsolutePositionOutsidePX(RightMM))
                : (int)Math.Round(m_DistortionService.GetAbsolutePositionOutsidePX(LeftMM));
        }

        private void SetLeftMM(int value)
        {
            // Goes through the LeftMM setter so its clamping and neighbour adjustment apply.
            double newPositionMM = m_DistortionService.GetAbsolutePositionOutsideMM(value);
            double changeMM = newPositionMM - LeftMM;
            LeftMM += changeMM;
        }

        private void SetRightMM(int value)
        {
            double newPositionMM = m_DistortionService.GetAbsolutePositionOutsideMM(value);
            double changeMM = newPositionMM - RightMM;
            // A non-last lane's right edge is the next lane's left edge, so it is moved there,
            // which widens or narrows this lane; the last lane changes its own width instead.
            if (m_Next != null)
            {
                m_Next.LeftMM += changeMM;
            }
            else
            {
                WidthMM += changeMM;
            }
        }

        public int LeftScreen
        {
            // Screen positions are camera pixels times UserControlScale, rounded in each
            // direction, so a value set here may not read back exactly.
            set => LeftCam = (int)Math.Round(value / Settings.UserControlScale);
            get => (int)Math.Round(LeftCam * Settings.UserControlScale);
        }

        public int WidthScreen => (int)Math.Round(WidthCam * Settings.UserControlScale);

        public int RightScreen
        {
            set => RightCam = (int)Math.Round(value / Settings.UserControlScale);
            get => (int)Math.Round(RightCam * Settings.UserControlScale);
        }

        private Lane FirstLane
        {
            get
            {
                Lane current = this;

                while (current.m_Previous != null)
                {
                    current = current.m_Previous;
                }
                return current;
            }
        }

        private Lane LastLane
        {
            get
            {
                Lane current = this;

                while (current.m_Next != null)
                {
                    current = current.m_Next;
                }
                return current;
            }
        }

        /// <summary>
        /// Checked on this lane only, so suppressing one lane does not silence its neighbours.
        /// </summary>
        internal void FireLaneChanged()
        {
            if (m_NotificationEnabled)
            {
                LaneChanged();
            }
        }

        /// <summary>
        /// Correct only because indexes are consecutive from 0.
        /// </summary>
        private int LaneCount => LastLane.Index + 1;

        public int UndistortedLeftCam
        {
            set
            {
                // The undistorted value is converted back to a camera pixel and applied through
                // LeftCam, so the usual clamping applies.
                if (value != UndistortedLeftCam)
                {
                    int camVal = (int)Math.Round(m_DistortionService.Distort(value));
                    LeftCam = camVal;
                }
            }

            get => (int)Math.Round(m_DistortionService.Undistort(LeftCam));
        }

        public int UndistortedRightCam
        {
            set
            {
                if (value != UndistortedRightCam)
                {
                    int camVal = (int)Math.Round(m_DistortionService.Distort(value));
                    RightCam = camVal;
                }
            }
            get => (int)Math.Round(m_DistortionService.Undistort(RightCam));
        }

        /// <summary>
        /// Not made absolute, unlike WidthCam.
        /// </summary>
        public int UndistortedWidthCam => UndistortedRightCam - UndistortedLeftCam;
    }
}

/*
 * Models one lane across the web as a node in a doubly linked chain, keeping its edges in
 * millimetres and deriving camera-pixel and screen positions through the distortion service. Only
 * the first lane stores an absolute left edge; every later lane computes its left edge from its
 * predecessor's left plus width, so resizing one lane shifts all lanes to its right. Edge setters
 * clamp against limits from the owning LaneService. Under mirrored distortion the mm edges feed
 * the opposite pixel edges. Changes are announced through LaneChanged, and Remove hands a rebuilt
 * width list back to the owner.
 */
using Brilato.Core.Distortion;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Brilato.Core.Lanes
{
    [DebuggerDisplay("Index={Index}, LeftMM={LeftMM}, WidthMM={WidthMM}, LeftCam={LeftCam}, WidthCam={WidthCam}")]
    public class Lane : IWebLane
    {
        /// <summary>
        /// Creates the head of a chain, with index 0; it is the only lane whose m_LeftMM is read as
        /// the absolute left edge.
        /// </summary>
        public Lane(LaneService owner, double leftMM, double widthMM, bool enabled = true)
        {
            this.m_Owner = owner;

            this.m_Index = 0;
            this.m_LeftMM = leftMM;
            this.m_WidthMM = widthMM;
            this.m_Enabled = enabled;
        }

        /// <summary>
        /// Appends a lane after previous and links both directions. m_LeftMM stays at its default
        /// here because LeftMM is derived for every index above 0.
        /// </summary>
        public Lane(LaneService owner, Lane previous, double widthMM, bool enabled = true)
        {
            this.m_Owner = owner;
            this.m_Index = previous.Index + 1;
            this.m_WidthMM = widthMM;
            this.m_Previous = previous;
            this.m_Previous.m_Next = this;
            this.m_Enabled = enabled;
        }

        public int Index
        {
            get
            {
                return this.m_Index;
            }
        }

        public bool Enabled
        {
            get
            {
                return m_Enabled;
            }
            // Disabling is turned back into enabling when a scan to the left and then to the right
            // finds no other enabled lane, so this setter never leaves the whole chain disabled.
            // Example: with three lanes where only lane 1 is enabled, disabling lane 1 leaves it
            // enabled.
            set
            {
                // Make sure the user doesn't get confused by disabling all lanes.
                bool enableAnyway = false;

                if (value == false)
                {
                    for (Lane left = m_Previous; left != null; left = left.m_Previous)
                    {
                        if (left.Enabled)
                        {
                            enableAnyway = true;
                            break;
                        }
                    }

                    if (!enableAnyway)
                    {
                        for (Lane right = m_Next; right != null; right = right.m_Next)
                        {
                            if (right.Enabled)
                            {
                                enableAnyway = true;
                                break;
                            }
                        }
                    }

                    if (!enableAnyway)
                    {
                        value = true;
                    }
                }

                // LaneChanged fires only on a real change, so a refused disable on an already
                // enabled lane raises nothing.
                if (m_Enabled != value)
                {
                    m_Enabled = value;
                    FireLaneChanged();
                }
            }
        }

        /// <summary>
        /// Whether camera coordinates for left and right should not be considered as absolute webline coordinates, because the distortion is rotated.
        /// </summary>
        public bool EquallyOriented
        {
            get
            {
                return m_DistortionService.EquallyOriented;
            }
        }

        /// <summary>
        /// Removes divider dividerIndex by collecting every lane's width and enabled flag from the
        /// head, editing that list and letting the owner rebuild the chain with the new master left
        /// edge. Dividers count from 0 at the first lane's left edge to LaneCount at the last
        /// lane's right edge. With a single lane nothing happens.
        /// </summary>
        public void Remove(int dividerIndex, bool rotated = false)
        {
            if (LaneCount > 1)
            {
                Lane lane = FirstLane;
                var masterLeftMM = lane.m_LeftMM;
                var widths = new List<(double, bool)> { (lane.m_WidthMM, lane.m_Enabled) };

                while (lane.m_Next != null)
                {
                    lane = lane.m_Next;
                    widths.Add((lane.m_WidthMM, lane.m_Enabled));
                }

                // The index is mirrored for a rotated view and again when camera pixels run
                // opposite to mm order, so both conditions together cancel out. Example: with 3
                // lanes, divider 1 becomes 2.
                if (rotated)
                {
                    dividerIndex = LaneCount - dividerIndex;
                }

                if (FirstLane.LeftCam > LastLane.LeftCam)
                {
                    dividerIndex = LaneCount - dividerIndex;
                }

                // Removing the first lane moves the master left edge by its width so the remaining
                // lanes keep their mm positions, e.g. widths 10, 20, 30 at left 5 become 20, 30 at
                // left 15.
                if (dividerIndex == 0)
                {
                    masterLeftMM += widths[0].Item1;
                    widths.RemoveAt(0);
                }
                else if (dividerIndex == LaneCount)
                {
                    widths.RemoveAt(widths.Count - 1);
                }
                else
                {
                    // An inner divider merges its two neighbours: widths add and the merged lane
                    // is enabled if either was, e.g. widths 10, 20, 30 with divider 1 become 30,
                    // 30.
                    widths[dividerIndex - 1] = (widths[dividerIndex - 1].Item1 + widths[dividerIndex].Item1, widths[dividerIndex - 1].Item2 || widths[dividerIndex].Item2);
                    widths.RemoveAt(dividerIndex);
                }

                m_Owner.SetLanes(masterLeftMM, widths);
            }
        }

        /// <summary>
        /// Gets and sets the lane's left edge in mm
        /// NOTE: Setting this value will affect the width of the lane as well.
        /// </summary>
        public double LeftMM
        {
            get
            {
                // Recurses through all predecessors, so any width change upstream moves this edge.
                if (m_Index > 0)
                {
                    return m_Previous.LeftMM + m_Previous.WidthMM;
                }
                else
                {
                    return m_LeftMM;
                }
            }
            set
            {
                // The head moves its left edge while its right edge stays put, changing its width
                // by the opposite delta. Example: left 5, width 20, minimum width 10, request 20:
                // delta 15 would leave width 5, so it is cut to 10, giving left 15 and width 10.
                // The MinLeftMM clamp runs last and so overrides the width clamp.
                if (m_Index == 0)
                {
                    if (m_LeftMM != value)
                    {
                        double mmDelta = value - m_LeftMM;
                        if (m_WidthMM - mmDelta < m_Owner.MinLaneWidthMM)
                        {
                            mmDelta = m_WidthMM - m_Owner.MinLaneWidthMM;
                        }

                        if (m_LeftMM + mmDelta < m_Owner.MinLeftMM)
                        {
                            mmDelta = m_Owner.MinLeftMM - m_LeftMM;
                        }

                        m_WidthMM -= mmDelta;
                        m_LeftMM += mmDelta;

                        FireLaneChanged();
                    }
                }
                else
                {
                    // For later lanes the left edge is the divider shared with the predecessor:
                    // the predecessor grows by the delta and this lane shrinks by it, keeping this
                    // lane's right edge in place.
                    double oldLeft = LeftMM;
                    if (oldLeft != value)
                    {
                        // Check minimum lane width
                        double mmDelta = value - oldLeft;
                        if (WidthMM - mmDelta < Settings.MinLaneWidthMM)
                        {
                            mmDelta = WidthMM - Settings.MinLaneWidthMM;
                        }

                        // Notifications are switched off on both lanes while their widths change,
                        // so only one LaneChanged is raised, from this lane, at the end.
                        m_Previous.m_NotificationEnabled = false;
                        double previousWidth = m_Previous.WidthMM;
                        m_Previous.WidthMM += mmDelta;
                        // The predecessor's WidthMM setter may clamp, so the delta is re-read from
                        // the width it actually took before this lane shrinks by that amount.
                        mmDelta = m_Previous.WidthMM - previousWidth;
                        m_Previous.m_NotificationEnabled = true;

                        m_NotificationEnabled = false;
                        WidthMM -= mmDelta;
                        m_NotificationEnabled = true;

                        // Fires only when the edge really moved; clamping can absorb the whole
                        // delta.
                        if (oldLeft != LeftMM)
                        {
                            FireLaneChanged();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shifts the whole chain by changing only the head's stored left edge, whichever lane this
        /// is called on. The range is bounded by the mm positions of camera pixel 0 and of the last
        /// used pixel, ordered with Min and Max because the mapping may run either way.
        /// </summary>
        public void MoveAllLanesMM(double distance)
        {
            Lane lane = FirstLane;
            var lastlane = LastLane;
            var newLeftMM = lane.LeftMM + distance;

            var zeroCamPos = m_DistortionService.GetAbsolutePositionOutsideMM(0d);
            var maxCamPos = m_DistortionService.GetAbsolutePositionOutsideMM(Settings.StripeWidthTotalNumberOfUsedPixels);

            var min = Math.Min(zeroCamPos, maxCamPos);
            var max = Math.Max(zeroCamPos, maxCamPos);

            if (newLeftMM < min)
            {
                newLeftMM = min;
            }

            if (newLeftMM > max)
            {
                newLeftMM = max;
            }

            // Moving left is limited only by min. Moving right is also cut so the last lane's
            // right edge stays within max, e.g. left 10, right 90, max 95, distance 10 gives a
            // move of 5 and left 15.
            if (newLeftMM <= lane.m_LeftMM)
            {
                lane.m_LeftMM = newLeftMM;
            }
            else
            {
                var corectedDistance = newLeftMM - lane.m_LeftMM;
                var newRightMM = lastlane.RightMM + corectedDistance;
                if (newRightMM > max)
                {
                    corectedDistance -= newRightMM - max;
                }

                lane.m_LeftMM += corectedDistance;
            }

            FireLaneChanged();
        }

        /// <summary>
        /// Gets and sets the lane's width in mm
        /// </summary>
        public double WidthMM
        {
            get
            {
                return m_WidthMM;
            }
            // Clamps to the owner's minimum width first and then so the right edge stays within
            // MaxRightMM; the right-edge limit runs last and wins. Only a width that ends up
            // different raises LaneChanged.
            set
            {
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

        public double RightMM
        {
            get
            {
                return LeftMM + WidthMM;
            }
        }

        /// <summary>
        /// Gets and sets the lane's left edge in camera pixels
        /// </summary>
        public int LeftCam
        {
            // When the distortion is not equally oriented, the mm axis runs opposite to the pixel
            // axis, so the left pixel edge comes from the mm right edge; results are rounded to
            // whole pixels.
            get
            {
                if (this.EquallyOriented)
                {
                    return (int)Math.Round(m_DistortionService.GetAbsolutePositionOutsidePX(LeftMM));
                }
                else
                {
                    return (int)Math.Round(m_DistortionService.GetAbsolutePositionOutsidePX(RightMM));
                }
            }
            set
            {
                if (EquallyOriented)
                {
                    // Goes to whichever mm edge maps to the left pixel edge under the current
                    // orientation.
                    SetLeftMM(value);
                }
                else
                {
                    SetRightMM(value);
                }
            }
        }

        /// <summary>
        /// Gets the lane's width in camera pixels
        /// </summary>
        public int WidthCam
        {
            get
            {
                return Math.Abs(RightCam - LeftCam);
            }
        }

        /// <summary>
        /// Gets and sets the lane's right edge in camera pixels
        /// </summary>
        public int RightCam
        {
            get
            {
                if (this.EquallyOriented)
                {
                    return (int)Math.Round(m_DistortionService.GetAbsolutePositionOutsidePX(RightMM));
                }
                else
                {
                    return (int)Math.Round(m_DistortionService.GetAbsolutePositionOutsidePX(LeftMM));
                }
            }
            set
            {
                int oldright = RightCam;

                if (value != oldright)
                {
                    if (this.EquallyOriented)
                    {
                        SetRightMM(value);
                    }
                    else
                    {
                        SetLeftMM(value);
                    }
                }
            }
        }

        internal ILaneDividerSettings Settings
        {
            get
            {
                return m_Owner.LaneDividerSettings;
            }
        }

        /// <summary>
        /// Converts the pixel to mm and assigns through the LeftMM setter, so its clamping and
        /// divider logic apply.
        /// </summary>
        private void SetLeftMM(int value)
        {
            double valueMM = m_DistortionService.GetAbsolutePositionOutsideMM(value);
            var deltaMm = valueMM - LeftMM;
            LeftMM += deltaMm;
        }

        /// <summary>
        /// A lane's right edge is the next lane's left edge, so it moves through the neighbour's
        /// LeftMM setter, which resizes both lanes; only the last lane changes its own width
        /// instead.
        /// </summary>
        private void SetRightMM(int value)
        {
            double valueMM = m_DistortionService.GetAbsolutePositionOutsideMM(value);
            var deltaMm = valueMM - RightMM;

            if (m_Next != null)
            {
                m_Next.LeftMM += deltaMm;
            }
            else
            {
                WidthMM += deltaMm;
            }
        }

        /// <summary>
        /// Gets and sets the lane's left edge in user screen coordinates
        /// NOTE: Setting this value will affect the width of the lane as well.
        /// </summary>
        public int LeftScreen
        {
            get
            {
                // Screen values are camera pixels times UserControlScale, rounded, e.g. LeftCam
                // 401 at scale 0.5 gives 200 because Math.Round takes halves to even.
                return (int)Math.Round(LeftCam * Settings.UserControlScale);
            }
            set
            {
                // Setting divides back by the scale before rounding, so at scale 0.5 a screen
                // value of 200 maps to pixel 400.
                LeftCam = (int)Math.Round(value / Settings.UserControlScale);
            }
        }

        /// <summary>
        /// Gets the lane's width in user screen coordinates
        /// </summary>
        public int WidthScreen
        {
            get
            {
                return (int)Math.Round(WidthCam * Settings.UserControlScale);
            }
        }

        /// <summary>
        /// Gets and sets the lane's right edge in user screen coordinates
        /// </summary>
        public int RightScreen
        {
            get
            {
                return (int)Math.Round(RightCam * Settings.UserControlScale);
            }
            set
            {
                RightCam = (int)Math.Round(value / Settings.UserControlScale);
            }
        }

        /// <summary>
        /// Walks back to the head; like LastLane this is linear in the chain length.
        /// </summary>
        private Lane FirstLane
        {
            get
            {
                Lane lane;
                for (lane = this; lane.m_Previous != null; lane = lane.m_Previous)
                {
                }
                return lane;
            }
        }

        private Lane LastLane
        {
            get
            {
                Lane lane;
                for (lane = this; lane.m_Next != null; lane = lane.m_Next)
                {
                }
                return lane;
            }
        }

        /// <summary>
        /// The empty delegate means invoking the event needs no null check.
        /// </summary>
        internal event Action LaneChanged = delegate { };

        /// <summary>
        /// Silent while m_NotificationEnabled is false, which the LeftMM setter uses to batch two
        /// width changes into one event.
        /// </summary>
        internal void FireLaneChanged()
        {
            if (m_NotificationEnabled)
            {
                LaneChanged();
            }
        }

        internal bool m_Enabled = true;

        /// <summary>
        /// Derived from the last lane's index, so it gives the chain length from any lane.
        /// </summary>
        private int LaneCount => LastLane.Index + 1;

        private LaneService m_Owner;

        private int m_Index;

        private double m_LeftMM;

        private bool m_NotificationEnabled = true;

        private double m_WidthMM;

        private Lane m_Previous;

        private Lane m_Next;

        private IDistortionService m_DistortionService = IDistortionServiceExtensions.DistortionService;
    }
}

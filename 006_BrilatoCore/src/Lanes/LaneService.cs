/*
 * Keeps the web's lane list, rebuilding it from stored divider settings, a lane count, widths or
 * detected marker positions, and announces each change through LanesChanged. Every rebuild ends in
 * SubscribeLanes, which replaces the list only when lanes differ, then keeps at least one lane
 * enabled, recomputes the enabled bitmask and writes the lanes back to the divider settings before
 * raising the event. Initialize must run before other members, since it resolves the services and
 * settings from the registry and subscribes to their changes. RotatingLane wraps a Lane for the
 * view, mirroring camera and screen coordinates when the image is rotated; SnapshotLane copies a
 * lane's values at one moment.
 */
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Documents;
using TubeContracts.Configuration;
using TubeResources;

namespace Brilato.Core.Lanes
{
	public class LaneService : IInitializableService, ILaneService
    {
        #region FIELDS

        /// <summary>
        /// Replaced as a whole by SubscribeLanes rather than edited in place; the builders here add
        /// each lane after the previous one.
        /// </summary>
        internal List<Lane> m_Lanes = new List<Lane>();
        /// <summary>
        /// Last value of RotateLiveImage XOR MirrorLeftRight seen by HandleMirrorRotate, compared
        /// there to detect a change.
        /// </summary>
        internal bool m_Rotated = false;

        private IDistortionService m_DistortionService;
        private ISelectedWebViewingSettings m_SelectedWebViewingSettings;
        private ILaneDividerSettings m_LaneDividerSettings;
        private DistortionOffsetSettings m_DistortionOffsetSettings;
        private IStatusMessageService m_StatusMessageService;
        private IUserIOConversionService m_UserIOConversionService;
        private IZoneProcessingAutoMatrixDetectionSystemSettings m_AutoMatrixDetectionSettings;
        /// <summary>
        /// Bit i is set when lane i is enabled; recomputed by GetEnabledMask after every lane
        /// change.
        /// </summary>
        private uint m_EnabledLanesMask = 0;

        #endregion

        #region EVENTS

        /// <summary>
        /// Empty initial handlers let the events be raised without a null check. The bool is true
        /// when the whole list was replaced or must be redrawn, false when a single lane reported a
        /// change.
        /// </summary>
        public event EventHandler<bool> LanesChanged = (a,b)=> { };
        public event Action LanesChangeFinalized = () => { };

        #endregion

        #region CONSTRUCTORS
        
        public LaneService()
        {
            this.Register();
        }

        #endregion

        #region INTERNAL PROPERTIES 

        internal ILaneDividerSettings LaneDividerSettings => m_LaneDividerSettings;

        internal Lane this[int index]
        {
            get { return m_Lanes[index]; }
        }

        #endregion

        #region ILaneService Members
        /// <summary>
        /// Sorted by LeftCam; GetWebLanes returns the stored order instead.
        /// </summary>
        public ILane[] GetInspectionLanes() => this.m_Lanes.OrderBy(x=>x.LeftCam).ToArray();

        public IWebLane[] GetWebLanes() => this.m_Lanes.ToArray();

        public ILane[] GetViewLanes()
        {
            var rotate = m_SelectedWebViewingSettings.RotateLiveImage;
            // The rotation flag is read once and fixed in each wrapper, so the returned objects do
            // not follow a later rotation change.
            return this.m_Lanes.Select(l => new RotatingLane(l, rotate)).OrderBy(r => r.LeftCam).ToArray();
        }

        
        public int LaneCount => this.m_Lanes.Count;

        public int MaxLaneCount => m_LaneDividerSettings.MaxNumberOfLanes;

        /// <summary>
        /// Pixel 0 and the last used pixel may map to millimetres in either order, so Min and Max
        /// give the web limits whatever the orientation.
        /// </summary>
        public double MinLeftMM => Math.Min(
            this.m_DistortionService.GetAbsolutePositionOutsideMM(0),
            m_DistortionService.GetAbsolutePositionOutsideMM(m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels));

        public double MaxRightMM => Math.Max(
            this.m_DistortionService.GetAbsolutePositionOutsideMM(0),
            m_DistortionService.GetAbsolutePositionOutsideMM(m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels));

        /// <summary>
        /// First and Last throw InvalidOperationException when there are no lanes.
        /// </summary>
        public double LeftMM => this.m_Lanes.First().LeftMM;

        public double RightMM => this.m_Lanes.Last().RightMM;

        public int MinLeftCam => 0;

        public int MaxRightCam => m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels;

        public double LeftCam => this.GetWebLanes().GetLeftInspectionLaneBoundary();

        public double RightCam => this.GetWebLanes().GetRightInspectionLaneBoundary();

        public int MinLeftScreen => 0;

        public int MaxRightScreen => m_LaneDividerSettings.UserControlWindowWidth;

        public double LeftScreen => this.GetWebLanes().GetLeftScreenLaneBoundary();

        public double RightScreen => this.GetWebLanes().Max(l => l.RightScreen);

        /// <summary>
        /// n lanes have n + 1 dividers; index n is the right edge of the last lane.
        /// </summary>
        public int LaneDividerCount => (this.m_Lanes.Count + 1);

        public ILaneDivider GetViewLaneDivider(int index)
        {
            var rotate = m_SelectedWebViewingSettings.RotateLiveImage;

            // Re-evaluated on each enumeration, so the lanes are wrapped and sorted anew every
            // time it is used.
            IEnumerable<RotatingLane> GetRotatingLanes()
                => this.m_Lanes
                    .Select(l => new RotatingLane(l, rotate))
                    .OrderBy(r => r.LeftCam);

            // Example: with 3 lanes, index 3 gives the right divider of the last view lane (flag
            // true), index 1 the divider of the second lane in LeftCam order; a negative index or
            // one above the count gives null.
            if (index == m_Lanes.Count)
                return new LaneDivider(index, GetRotatingLanes().Last(), true, m_LaneDividerSettings.UserControlScale);
            else
            {
                int i = 0;
                foreach (RotatingLane rl in GetRotatingLanes())
                {
                    if (i == index)
                        return new LaneDivider(index, rl, false, m_LaneDividerSettings.UserControlScale);
                    i++;
                }
                return null;
            }
        }

        /// <summary>
        /// This method should be called by the subscribers of <see cref="LanesChanged"/>
        /// when the changes to the camera calibration is finalized.
        /// Currently only the big matrix configuration editor is interested in this.
        /// </summary>
        public void FireLanesChangeFinalized()
        {
            this.LanesChangeFinalized();
        }
        #endregion

        #region ISelectConfigurationService Members
        public double MinLaneWidthMM
        {
            get => m_LaneDividerSettings.MinLaneWidthMM;
            set => m_LaneDividerSettings.MinLaneWidthMM = value;
        }

        #endregion

        #region IInitializableService Members

        public bool Initialized
        {
            get
            {
                // True only when every dependency resolved; the as-casts in Initialize leave a
                // field null when the registry entry has another type.
                return m_DistortionService != null &&
                    m_SelectedWebViewingSettings != null &&
                    m_AutoMatrixDetectionSettings != null &&
                    m_LaneDividerSettings != null &&
                    m_DistortionOffsetSettings != null &&
                    m_StatusMessageService != null &&
                    m_UserIOConversionService != null;
            }
        }

        #endregion

        #region IService Member
        public ServiceType ServiceType => ServiceType.LaneService;

        #endregion


        #region IOpenCvService Members

        public uint EnabledLanesMask => m_EnabledLanesMask;

        #endregion

        #region METHODS

        /// <summary>
        /// With no lanes yet, the span is the full mapped width of the used sensor pixels;
        /// otherwise the current outer edges are kept and only the count changes. CreateLanes
        /// clamps the count to 1..MaxNumberOfLanes.
        /// </summary>
        public void SetLanes(int count)
        {
            if (m_Lanes.Count == 0)
            {
                var left = this.m_DistortionService.GetAbsolutePositionOutsideMM(0);
                var right = this.m_DistortionService.GetAbsolutePositionOutsideMM(this.m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels);
                CreateLanes(count, left, right);
            }
            else
            {
                var left = m_Lanes[0].LeftMM;
                var right = m_Lanes[(m_Lanes.Count - 1)].RightMM;
                CreateLanes(count, left, right);
            }
        }

        /// <summary>
        /// Lays out equal widths from the leftmost web limit, or from the current first lane's left
        /// edge. Example: count 4, widthMM 50 and left 10 request 10..210; CreateLanes may then
        /// shift the span back inside the web.
        /// </summary>
        public void SetLanes(int count, double widthMM)
        {
            if (m_Lanes.Count == 0)
            {
                var left = Math.Min(
                    this.m_DistortionService.GetAbsolutePositionOutsideMM(0),
                    this.m_DistortionService.GetAbsolutePositionOutsideMM(this.m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels));
                CreateLanes(count, left, left + widthMM * count);
            }
            else
            {
                var left = m_Lanes[0].LeftMM;
                CreateLanes(count, left, left + widthMM * count);
            }
        }

        public void SetLanes(int count, double leftMM, double widthMM)
        {
            CreateLanes(count, leftMM, leftMM + widthMM * count);
        }

        /// <summary>
        /// Each lane after the first is chained to the previous one, so positions follow from the
        /// left edge and the widths alone; every lane comes out enabled.
        /// </summary>
        public void SetLanes(double left, IEnumerable<double> widths)
        {
            List<Lane> lanes = new List<Lane>();
            bool first = true;
            foreach (var w in widths)
            {
                if (first)
                {
                    lanes.Add(new Lane(this, left, w, true));
                    first = false;
                }
                else
                {
                    lanes.Add(new Lane(this, lanes.Last(), w, true));
                }
            }
            SubscribeLanes(lanes);
        }

        /// <summary>
        /// Same as the public overload but keeps each lane's enabled flag.
        /// </summary>
        internal void SetLanes(double left, IEnumerable<(double width, bool enabled)> widths)
        {
            List<Lane> lanes = new List<Lane>();
            bool first = true;
            foreach (var w in widths)
            {
                if (first)
                {
                    lanes.Add(new Lane(this, left, w.width, w.enabled));
                    first = false;
                }
                else
                {
                    lanes.Add(new Lane(this, lanes.Last(), w.width, w.enabled));
                }
            }
            SubscribeLanes(lanes);
        }


        /// <summary>
        /// Uses the first lane's LeftMM and every lane's width and enabled flag; the later lanes'
        /// own LeftMM values are not used.
        /// </summary>
        public void SetLanes(IWebLane[] lanes)
        {
            List<Lane> zoneLanes = new List<Lane>();
            bool first = true;
            foreach (var l in lanes)
            {
                if (first)
                {
                    zoneLanes.Add(new Lane(this, l.LeftMM, l.WidthMM, l.Enabled));
                    first = false;
                }
                else
                {
                    zoneLanes.Add(new Lane(this, zoneLanes.Last(), l.WidthMM, l.Enabled));
                }
            }
            SubscribeLanes(zoneLanes);
        }


        /// <summary>Called by configuration tool when all lanes are removed.</summary>
        public void ClearLanes()
        {
            // Resets to a single enabled lane covering the full mapped width.
            var left = this.m_DistortionService.GetAbsolutePositionOutsideMM(0);
            var right = this.m_DistortionService.GetAbsolutePositionOutsideMM((this.m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels));
            CreateLanes(1, left, right);
        }

        public void SetLanes(IEnumerable<int> positionsView, bool rotated)
        {
            // Positions are in camera pixels; when rotated they are mirrored against the used
            // pixel width before mapping to millimetres, and then sorted ascending because
            // mirroring reverses their order.
            var lane_markings_mm = positionsView.Select(p => this.m_DistortionService.GetAbsolutePositionOutsideMM(rotated ? this.m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels - p : p));
            CreateLanesEquidistant(lane_markings_mm.OrderBy(x => x));
        }

        #region IInitializableService Methods

        public void Initialize()
        {
            // Once every dependency is present, later calls return here, so the handlers below are
            // subscribed only once.
            if (Initialized)
                return;
            m_DistortionService = ServiceExtensions.Services[ServiceType.DistortionService] as IDistortionService;
            m_SelectedWebViewingSettings = ServiceExtensions.Settings[SettingsType.SelectedWebViewingSettings] as ISelectedWebViewingSettings;
            m_AutoMatrixDetectionSettings = ServiceExtensions.Settings[SettingsType.ZoneProcessingAutoMatrixDetection] as IZoneProcessingAutoMatrixDetectionSystemSettings;
            m_LaneDividerSettings = ServiceExtensions.Settings[SettingsType.LaneDivider] as ILaneDividerSettings;
            m_DistortionOffsetSettings = ServiceExtensions.Settings[SettingsType.LeftRightCalibration] as DistortionOffsetSettings;
            m_StatusMessageService = ServiceExtensions.Services[ServiceType.StatusMessageService] as IStatusMessageService;
            m_UserIOConversionService = ServiceExtensions.Services[ServiceType.UserIOConversionService] as IUserIOConversionService;
            // If any lookup failed, nothing is subscribed and the lane list stays as it is; a
            // later call retries the lookups.
            if (Initialized)
            {
                m_SelectedWebViewingSettings.PropertyChanged += OnWebViewingSettingsChanged;
                m_LaneDividerSettings.PropertyChanged += OnLaneDividerSettingsChanged;
                m_DistortionOffsetSettings.PropertyChanged += OnDistortionOffsetSettingsChanged;
                // Initial lanes come from the stored divider settings with zero offset.
                var lanes = this.m_LaneDividerSettings.GetLanes(this, 0);
                this.SubscribeLanes(lanes);
            }
        }

        void OnDistortionOffsetSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A changed web offset regenerates the lanes shifted by GetLaneOffset. If
                // SubscribeLanes finds no difference it raises nothing, so the change is raised
                // here anyway; the status line then shows the offset in the user's unit.
                case "WebOffsetMM":
                    var offset = this.GetLaneOffset();
                    var lanes = this.m_LaneDividerSettings.GetLanes(this, offset);
                    if (!SubscribeLanes(lanes))
                        FireLaneChange(allChanged: true);   // force update in config-tool big matrix
                    var offset_mm = m_UserIOConversionService.MMToUser(m_DistortionOffsetSettings.WebOffsetMM);
                    var unit = m_UserIOConversionService.UserUnitMM;
                    m_StatusMessageService.SetText($"{UserMessages.WEB_OFFSET}: {offset_mm} {unit}", OperationalMessageIndex.Configuration);
                    break;
            }

        }

        /// <summary>
        /// Returns the shift that moves the lanes back inside the web limits: positive when the
        /// left edge lies before MinLeftMM, negative when the right edge lies past MaxRightMM,
        /// otherwise 0. Example: limits 0..1000 and lanes 980..1020 give -20. If both edges are
        /// out, the left case wins.
        /// </summary>
        double GetLaneOffset()
        {
            var minLeftMM = this.MinLeftMM;
            var maxRightMM = this.MaxRightMM;

            var leftMM = this.LeftMM;
            var rightMM = this.RightMM;
            if (leftMM < minLeftMM)
                return minLeftMM - leftMM;
            else if (rightMM > maxRightMM)
                return maxRightMM - rightMM;
            else
                return 0;
        }

        void OnLaneDividerSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A null property name means any property may have changed, so the lanes are
                // reloaded then too.
                case null:
                case nameof(LaneDividerSettings.UserControlWindowWidth):
                    var lanes = this.m_LaneDividerSettings.GetLanes(this, 0);
                    this.SubscribeLanes(lanes);
                    break;
            }
        }

        /// <summary>
        /// True when all widths, outer lanes included, agree within the tolerance: the widest must
        /// be below the narrowest times (1 + tolerance). Example: tolerance 0.1 and widths 100,
        /// 105, 108 give 110 &gt; 108, so true. Fewer than two lanes, or a tolerance of zero or
        /// less, give false.
        /// </summary>
        bool HasIdenticalLanesAndBounds(List<Lane> lanes)
        {
            if (lanes.Count < 2)
                return false;
            if (this.m_AutoMatrixDetectionSettings.EquidistanceLaneTolerance <= 0)
                return false;
            var min = double.MaxValue;
            var max = double.MinValue;
            if (lanes.Count == 2)
            {
                min = Math.Min(lanes[0].WidthMM, lanes[1].WidthMM);
                max = Math.Max(lanes[0].WidthMM, lanes[1].WidthMM);
            }
            else
            {
                for (int i = 0; i < lanes.Count; i++)
                {
                    var width = lanes[i].WidthMM;
                    if (width < min)
                        min = width;
                    if (width > max)
                        max = width;
                }
            }
            var relativeMax = min * (1 + m_AutoMatrixDetectionSettings.EquidistanceLaneTolerance);
            return relativeMax > max;
        }

        /// <summary>
        /// Like the check above but skips the first and last lane, so only inner widths count; at
        /// least three lanes are needed to leave one inner lane. Example: widths 30, 100, 104, 40
        /// with tolerance 0.05 give 105 &gt; 104, so true.
        /// </summary>
        bool HasIdenticalLanesWithoutBounds(List<Lane> lanes)
        {
            if (lanes.Count < 3)
                return false;
            if (this.m_AutoMatrixDetectionSettings.EquidistanceLaneTolerance <= 0)
                return false;
            var min = double.MaxValue;
            var max = double.MinValue;
            for (int i = 1; i < lanes.Count - 1; i++)
            {
                var width = lanes[i].WidthMM;
                if (width < min)
                    min = width;
                if (width > max)
                    max = width;
            }
            var relativeMax = min * (1 + m_AutoMatrixDetectionSettings.EquidistanceLaneTolerance);
            return relativeMax > max;
        }

        /// <summary>
        /// Splits the span into count equal lanes; left and right may come in either order. With
        /// several lanes the span is first pushed left to end at MaxRightMM if needed; if it then
        /// starts before MinLeftMM, the lanes fill the whole web instead. A single lane is not
        /// bounded. Example: span 900..1100 with limits 0..1000 becomes 800..1000, and count 4
        /// gives 50 mm lanes.
        /// </summary>
        void CreateLanes(int count, double left, double right)
        {
            if (count > m_LaneDividerSettings.MaxNumberOfLanes)
                count = m_LaneDividerSettings.MaxNumberOfLanes;
            if (count < 1)
                count = 1;
            var lanes = new List<Lane>();
            var width = Math.Abs(right - left);
            if (count == 1)
            {
                lanes.Add(new Lane(this, Math.Min(left, right), width, true));
            }
            else
            {
                var l = Math.Min(left, right);
                if (l + width > MaxRightMM)
                {
                    l -= ((l + width) - MaxRightMM);

                }
                if (l < MinLeftMM)
                {
                    l = MinLeftMM;
                    width = MaxRightMM - MinLeftMM;
                }

                var w = width / count;
                lanes.Add(new Lane(this, l, w, true));
                for (int j = 1; j < count; j++)
                    lanes.Add(new Lane(this, lanes.Last(), w, true));
            }
            this.SubscribeLanes(lanes);
        }

        void CreateLanesEquidistant(IEnumerable<double> positionsMM)
        {
            // Lanes come from the divider settings at the sorted marker positions. If the inner
            // lanes are of near-equal width, the layout is evened out: with boundary detection
            // every lane gets the inner width, otherwise the two outer lanes keep their measured
            // widths.
            var lanes = m_LaneDividerSettings.GetLanes(positionsMM.ToArray(), this);
            if (m_AutoMatrixDetectionSettings.BoundaryDetectionEnabled)
            {
                if (lanes.Count == 2)
                {
                    // With two detected lanes, their whole span is split into two equal lanes.
                    CreateLanes(2, lanes[0].LeftMM, lanes[0].RightMM + lanes[1].WidthMM);
                }
                else
                {
                    if (!HasIdenticalLanesWithoutBounds(lanes))
                    {
                        this.SubscribeLanes(lanes);
                        return;
                    }

                    //Note: this might produce wrong results if the bounds are not really boundaries!
                    //      This is fine, as the boundaries are the collimators and the collimators
                    //      are always well detected.
                    var w = (lanes[lanes.Count - 1].LeftMM - lanes[0].RightMM) / (lanes.Count - 2);

                    // The outer lanes are given the inner width too, so the first one starts one
                    // width before its measured right edge.
                    var l = lanes[0].RightMM - w;
                    CreateLanes(lanes.Count, l, l + w * lanes.Count);
                }
            }
            else
            {
                if (!HasIdenticalLanesWithoutBounds(lanes))
                {
                    this.SubscribeLanes(lanes);
                    return;
                }

                // Same inner width as above, but only the inner lanes are evened; SetLanes then
                // chains all lanes from the first left edge, and every lane comes out enabled.
                var w = (lanes[lanes.Count - 1].LeftMM - lanes[0].RightMM) / (lanes.Count - 2);
                var widths = new List<double>();
                widths.Add(lanes[0].WidthMM);
                widths.AddRange(Enumerable.Repeat(item: w, lanes.Count - 2));
                widths.Add(lanes[lanes.Count - 1].WidthMM);

                this.SetLanes(lanes[0].LeftMM, widths);

            }
        }

        /// <summary>
        /// Returns whether the list was replaced. Lanes are compared pair by pair on LeftMM,
        /// WidthMM and Enabled with exact floating-point equality, and a different count counts as
        /// a change. Only then are the new lanes hooked to OnLaneChanged, installed, held to one
        /// enabled lane, re-masked and announced with allChanged true.
        /// </summary>
        bool SubscribeLanes(List<Lane> lanes)
        {
            bool changed = false;
            if (lanes.Count == m_Lanes.Count)
            {
                for (int i = (lanes.Count - 1); i >= 0; i--)
                {
                    var newLane = lanes[i];
                    var curLane = m_Lanes[i];
                    if (newLane.LeftMM != curLane.LeftMM ||
                        newLane.WidthMM != curLane.WidthMM ||
                        newLane.Enabled != curLane.Enabled)
                    {
                        changed = true;
                        break;
                    }

                }
            }
            else
                changed = true;
            if (changed)
            {
                foreach (var l in lanes)
                    l.LaneChanged += OnLaneChanged;
                m_Lanes = lanes;
                AssertOneEnabledLane();
                m_EnabledLanesMask = GetEnabledMask();
                FireLaneChange(true);
            }
            return changed;
        }

        /// <summary>
        /// Clamps a shift of all lanes so that none leaves the web limits: a negative shift stops
        /// at MinLeftMM, a positive one at MaxRightMM. Example: limits 0..1000 and lanes 20..950
        /// turn -50 into -20 and 80 into 50. Lanes already outside the limits throw instead.
        /// </summary>
        public double LimitMoveDistanceMM(double dist)
        {
            var minLeftMM = this.MinLeftMM;
            var maxRightMM = this.MaxRightMM;

            var leftMM = this.LeftMM;
            var rightMM = this.RightMM;

            if (leftMM < minLeftMM || rightMM > maxRightMM)
                throw new InvalidOperationException("bad lane configuration detected.");

            if (dist < 0)
            {
                var maxOut = minLeftMM - leftMM;
                if (dist < maxOut)
                    dist = maxOut;
            }
            else if (dist != 0)
            {
                var maxOut = maxRightMM - rightMM;
                if (dist > maxOut)
                    dist = maxOut;
            }
            return dist;
        }

        #endregion

        void FireLaneChange(bool allChanged)
        {
            // The settings are updated before listeners run, so handlers reading the divider
            // settings see the new lanes.
            m_LaneDividerSettings.SetLanes(m_Lanes);
            this.LanesChanged(this, allChanged);

        }

        /// <summary>
        /// Raised by a single lane; keeps the one-enabled rule and the mask current, but reports
        /// allChanged false.
        /// </summary>
        void OnLaneChanged()
        {
            AssertOneEnabledLane();
            m_EnabledLanesMask = GetEnabledMask();
            FireLaneChange(allChanged: false);
        }

        /// <summary>
        /// If every lane is disabled, the first is re-enabled directly through its field; this
        /// needs at least one lane, since index 0 is read.
        /// </summary>
        void AssertOneEnabledLane()
        {
            for (int i = 0; i < m_Lanes.Count; i++)
                if (m_Lanes[i].m_Enabled)
                    return;
            m_Lanes[0].m_Enabled = true;
        }

        void OnWebViewingSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "MirrorLeftRight":
                case "RotateLiveImage":
                    HandleMirrorRotate();
                    break;
            }
        }

        internal bool HandleMirrorRotate()
        {
            // Rotating and mirroring each swap left and right, so both together cancel out; only a
            // change in the combined flag triggers a full lane update. Returns whether it changed.
            var rotated = m_SelectedWebViewingSettings.RotateLiveImage ^ m_SelectedWebViewingSettings.MirrorLeftRight;
            if (rotated != m_Rotated)
            {
                this.m_Rotated = rotated;
                FireLaneChange(true);
                return true;
            }
            return false;
        }

        uint GetEnabledMask()
        {
            // Lane i maps to bit i. Example: lanes 0 and 2 enabled, lane 1 disabled gives 5.
            uint mask = 0;
            for (int i = 0; i < m_Lanes.Count; i++)
            {
                var lane = m_Lanes[i];
                if (lane.Enabled)
                    mask |= (((uint)1) << i);
            }
            return mask;
        }
        #endregion

    }

    /// <summary>
    /// Fixed copy of a lane's values taken at construction; Enabled can be read, but setting it
    /// throws NotSupportedException.
    /// </summary>
    class SnapshotLane : IWebLane
    {
        readonly bool m_Enabled;

        #region IWebLane

        public double LeftMM { get; private set; }

        public double RightMM => LeftMM + WidthMM;
        public double WidthMM { get; private set; }



        #endregion

        #region ILane
        public int Index { get; private set; }

        public int LeftCam { get; private set; }
        public int RightCam => LeftCam + WidthCam;
        public int WidthCam { get; private set; }

        public int LeftScreen { get; private set; }
        public int RightScreen => LeftScreen + WidthScreen;
        public int WidthScreen { get; private set; }

        public bool Enabled { get => m_Enabled; set => throw new NotSupportedException() ; }
        #endregion


        public SnapshotLane(IWebLane other)
        {
            //IWebLane;
            this.LeftMM = other.LeftMM;
            this.WidthMM = other.WidthMM;
            //ILane
            this.LeftCam = other.LeftCam;
            this.WidthCam = other.WidthCam;
            this.LeftScreen = other.LeftScreen;
            this.WidthScreen = other.WidthScreen;
            this.Index = other.Index;
            this.m_Enabled = other.Enabled;
            
        }

        /// <summary>
        /// Built from an ILane, only the camera, screen, index and enabled values are copied;
        /// LeftMM and WidthMM stay 0.
        /// </summary>
        public SnapshotLane(ILane other)
        {
            //ILane
            this.LeftCam = other.LeftCam;
            this.WidthCam = other.WidthCam;
            this.LeftScreen = other.LeftScreen;
            this.WidthScreen = other.WidthScreen;
            this.Index = other.Index;
            this.m_Enabled = other.Enabled;
        }
    }

    /// <summary>
    /// Wraps a Lane for display: with rotation on, camera and screen positions are mirrored, so
    /// left and right swap, and setters write through to the wrapped Lane.
    /// </summary>
    [DebuggerDisplay("Index={Index}, LeftMM={m_Lane.LeftMM}, WidthMM={m_Lane.WidthMM}, LeftCam={LeftCam}, WidthCam={WidthCam}, LeftScreen={LeftScreen}, WidthScreen={WidthScreen}, Rotated={m_Rotate}")]
    class RotatingLane : ILane
    {
        
        internal Lane m_Lane;
        readonly bool m_Rotate;

        public RotatingLane(Lane lane, bool rotate)
        {
            this.m_Rotate = rotate;
            this.m_Lane = lane;
        }

        public bool Rotated => m_Rotate;

        public int Index => this.m_Lane.Index;

        public bool Enabled { get => m_Lane.Enabled; set => m_Lane.Enabled = value; }

        public int WidthCam => this.m_Lane.WidthCam;

        public int LeftCam
        {
            // The mirrored left edge is the used pixel width minus the real right edge. Example:
            // with 2000 used pixels, a lane at 300..500 shows as 1500..1700.
            get => m_Rotate ? (Settings.StripeWidthTotalNumberOfUsedPixels - m_Lane.RightCam) : m_Lane.LeftCam;
            set
            {
                if (this.m_Rotate)
                {
                    // Setting the view's left edge moves the wrapped lane's right edge, mirrored
                    // the same way.
                    value = Settings.StripeWidthTotalNumberOfUsedPixels - value;
                    m_Lane.RightCam = value;
                }
                else
                {
                    m_Lane.LeftCam = value;
                }
            }
        }
        public int RightCam
        {
            get => m_Rotate ? Settings.StripeWidthTotalNumberOfUsedPixels - m_Lane.LeftCam : m_Lane.RightCam;
            set
            {
                if (this.m_Rotate)
                {
                    value = Settings.StripeWidthTotalNumberOfUsedPixels - value;
                    m_Lane.LeftCam = value;
                }
                else
                {
                    m_Lane.RightCam = value;
                }
            }
        }


        public int LeftScreen
        {
            get => m_Rotate ? Settings.UserControlWindowWidth - m_Lane.RightScreen : m_Lane.LeftScreen;
            set
            {
                // Clamping to 0..UserControlWindowWidth happens before mirroring, so the mirrored
                // value stays in that range too.
                if (value > Settings.UserControlWindowWidth)
                    value = Settings.UserControlWindowWidth;
                if (value < 0)
                    value = 0;
                if (this.m_Rotate)
                {
                    value = Settings.UserControlWindowWidth - value;
                    m_Lane.RightScreen = value;
                }
                else
                {
                    m_Lane.LeftScreen = value;
                }
            }
        }

        public int RightScreen
        {
            get => m_Rotate ? Settings.UserControlWindowWidth - m_Lane.LeftScreen : m_Lane.RightScreen;
            set
            {
                if (value > Settings.UserControlWindowWidth)
                    value = Settings.UserControlWindowWidth;
                if (value < 0)
                    value = 0;
                if (this.m_Rotate)
                {
                    value = Settings.UserControlWindowWidth - value;
                    m_Lane.LeftScreen = value;
                }
                else
                {
                    m_Lane.RightScreen = value;
                }
            }
        }

        /// <summary>
        /// The edges swap when m_Rotate equals EquallyOriented, because XOR with its negation is
        /// true exactly then; ^ binds tighter than ?:.
        /// </summary>
        public double LeftMM => m_Rotate ^ (!DistortionService.EquallyOriented) ? m_Lane.RightMM : m_Lane.LeftMM;

        public double RightMM => m_Rotate ^ (!DistortionService.EquallyOriented) ? m_Lane.LeftMM : m_Lane.RightMM;

        public void MoveAllLanesMM(double distance)
        {
            this.m_Lane.MoveAllLanesMM(distance);
        }

        public int WidthScreen => this.m_Lane.WidthScreen;

        public void Remove(int dividerIndex)
        {
            this.m_Lane.Remove(dividerIndex, m_Rotate);
        }

        ILaneDividerSettings Settings => this.m_Lane.Settings;

        /// <summary>
        /// Looked up in the registry on each access rather than stored.
        /// </summary>
        IDistortionService DistortionService => ServiceExtensions.Services[ServiceType.DistortionService] as IDistortionService;
    }
}

/*
 * Holds the current lane layout in millimetres and keeps it in step with the lane divider
 * settings. Initialize resolves the distortion service, settings and helper services from the
 * registry and must succeed before the other members are used, because they read those fields.
 * Every way of building lanes, whether counts, widths, web lanes, pixel positions or a settings
 * change, ends in SubscribeLanes. SubscribeLanes adopts the new list only when it differs, keeps
 * at least one lane enabled, recomputes the enabled bit mask, writes positions back to the
 * settings and raises LanesChanged. Edits to a single lane take a shorter path through
 * OnLaneChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TubeContracts;
using TubeContracts.Inspection;
using TubeContracts.Configuration;
using JalbeNix.ServiceRegistry;
using System.ComponentModel;
using IWebViewingSettings = Brilato.Core.IWebViewingSettings;

namespace JalbeNix.Lanes
{
    public class LaneService : IInitializableService, ILaneService
    {
        /// <summary>
        /// Last net flip applied by HandleMirrorRotate; compared with the current settings to
        /// detect a change.
        /// </summary>
        internal bool m_Rotated;

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event EventHandler<bool> LanesChanged = delegate { };
        public event Action LanesChangeFinalized = delegate { };

        // Not exposed for the moment; the lane service is generally treating
        // these as the "camera view" configuration; that is, they're always
        // in the "screen" coordinates...
        internal List<Lane> m_Lanes = new List<Lane>();

        private IDistortionService m_DistortionService;
        private IWebViewingSettings m_SelectedWebViewingSettings;
        private ILaneDividerSettings m_LaneDividerSettings;
        private IDistortionOffsetSettings m_DistortionOffsetSettings;
        private IStatusMessageService m_StatusMessageService;
        private IUserIOConversionService m_UserIOConversionService;
        private IZoneProcessingAutoMatrixDetectionSystemSettings m_AutoMatrixDetectionSettings;
        /// <summary>
        /// Bit i is set when lane i is enabled; recomputed whenever the lane list or a lane
        /// changes.
        /// </summary>
        private uint m_EnabledLanesMask;

        public LaneService()
        {
            ServiceExtensions.Register(this);
        }

        internal ILaneDividerSettings LaneDividerSettings { get { return m_LaneDividerSettings; } }

        public ILane[] GetInspectionLanes()
        {
            // Ordering by camera left edge puts the lanes in camera order whatever order m_Lanes
            // holds them in.
            return m_Lanes
                .OrderBy(x => x.LeftCam)
                .ToArray();

        }

        // This should never mirror; always return the same thing as the
        // "lanes" we use for inspection...
        public IWebLane[] GetWebLanes()
        {
            return m_Lanes.ToArray();
        }

        // Should mirror our display if the operator wants flip... So we could
        // use IWebLane[] for the most part, but they also want the RotatingLane class.
        public ILane[] GetViewLanes()
        {
            // Each lane is wrapped with the current rotate setting, and the wrappers are ordered
            // by camera left edge.
            bool rotate = m_SelectedWebViewingSettings.RotateLiveImage;

            var items =
                    from lane in m_Lanes
                    select new RotatingLane(lane, rotate)
                    ;

            var lanes = items
                .OrderBy(x => x.LeftCam)
                .ToArray();

            return lanes;
        }

        public int LaneCount { get { return m_Lanes.Count; } }

        public int MaxLaneCount { get { return m_LaneDividerSettings.MaxNumberOfLanes; } }

        // These are hard limits -- these are the leftmost/rightmost
        // edges of anything we care to inspect, period. Not a feature.
        public double MinLeftMM
        {
            // The millimetre values of pixel 0 and of the last used pixel may come in either
            // order, so Min and Max pick the true outer edges.
            get { return Math.Min(m_DistortionService.GetAbsolutePositionOutsideMM(0), m_DistortionService.GetAbsolutePositionOutsideMM(m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels)); }
        }

        // Rightmost edge we'll inspect
        public double MaxRightMM
        {
            get { return Math.Max(m_DistortionService.GetAbsolutePositionOutsideMM(0), m_DistortionService.GetAbsolutePositionOutsideMM(m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels)); }
        }

        // where is lane 0's left edge?
        public double LeftMM { get { return m_Lanes.First().LeftMM; } }

        // where is the last lane's right edge?
        public double RightMM { get { return m_Lanes.Last().RightMM; } }

        public int MinLeftCam { get { return 0; } }
        public int MaxRightCam { get { return m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels; } }
        public double LeftCam { get { return LaneServiceExtensions.GetLeftInspectionLaneBoundary(GetWebLanes()); } }
        public double RightCam { get { return LaneServiceExtensions.GetRightInspectionLaneBoundary(GetWebLanes()); } }
        public int MinLeftScreen { get { return 0; } }
        public int MaxRightScreen { get { return m_LaneDividerSettings.UserControlWindowWidth; } }

        public double LeftScreen
        {
            get
            {
                return LaneServiceExtensions.GetLeftScreenLaneBoundary(GetWebLanes());
            }
        }

        public double RightScreen
        {
            get
            {
                return LaneServiceExtensions.GetRightScreenLaneBoundary(GetWebLanes());
            }
        }

        /// <summary>
        /// n lanes have n+1 dividers: one left edge per lane plus the right edge of the last lane.
        /// </summary>
        public int LaneDividerCount { get { return m_Lanes.Count + 1; } }

        internal Lane this[int index] { get { return m_Lanes[index]; } }


        // We'll instantiate a dumb container collection here. Geometry only.
        // Then the client can attach a drawing interface to it.
        // For the purpose of ILaneDivider, there are (n + 1) of them for n lanes;
        // the container is per-divider, client outside.
        public ILaneDivider GetViewLaneDivider(int index)
        {
            // Dividers are numbered over the lanes sorted by camera left edge; index equal to the
            // lane count gives the right edge of the last lane (flag true), and any index outside
            // 0..count returns null.
            var rotate = m_SelectedWebViewingSettings.RotateLiveImage;

            var datas =
                    from lane in m_Lanes
                    select new RotatingLane(lane, rotate)
                    ;

            if (index == m_Lanes.Count)
            {
                return new LaneDivider(
                    index,
                    datas.OrderBy(x => x.LeftCam).Last(),
                    true,
                    m_LaneDividerSettings.UserControlScale);
            }
            else
            {
                var i = 0;

                foreach (var current in datas.OrderBy(x => x.LeftCam))
                {
                    if (i == index)
                    {
                        return new LaneDivider(
                            index,
                            current,
                            false,
                            m_LaneDividerSettings.UserControlScale);
                    }

                    i++;
                }
            }

            return null;
        }

        public void FireLanesChangeFinalized()
        {
            LanesChangeFinalized();
        }

        public double MinLaneWidthMM
        {
            get { return m_LaneDividerSettings.MinLaneWidthMM; }
            set { m_LaneDividerSettings.MinLaneWidthMM = value; }
        }

        /// <summary>
        /// True only once all seven dependencies have been resolved to the expected interfaces.
        /// </summary>
        public bool Initialized
        {
            get
            {
                return
                    m_DistortionService != null &&
                    m_SelectedWebViewingSettings != null &&
                    m_AutoMatrixDetectionSettings != null &&
                    m_LaneDividerSettings != null &&
                    m_DistortionOffsetSettings != null &&
                    m_StatusMessageService != null &&
                    m_UserIOConversionService != null;
            }
        }

        public ServiceType ServiceType
        {
            get { return ServiceType.LaneService; }
        }

        public uint EnabledLanesMask
        {
            get { return m_EnabledLanesMask; }
        }

        public void SetLanes(int count)
        {
            // With no lanes yet the full used stripe is divided; otherwise the current outer span
            // is divided into count equal lanes.
            if (m_Lanes.Count == 0)
            {
                var left = m_DistortionService.GetAbsolutePositionOutsideMM(0);
                var right = m_DistortionService.GetAbsolutePositionOutsideMM(m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels);
                CreateLanes(count, left, right);
            }
            else
            {
                var left = m_Lanes[0].LeftMM;
                var right = m_Lanes[m_Lanes.Count - 1].RightMM;
                CreateLanes(count, left, right);
            }
        }

        public void SetLanes(int count, double widthMM)
        {
            // The right edge is derived from count × width, e.g. 4 lanes of 25 mm from 100 end at
            // 200; CreateLanes then shifts them back inside the stripe if needed.
            if (m_Lanes.Count == 0)
            {
                var left = Math.Min(
                    m_DistortionService.GetAbsolutePositionOutsideMM(0),
                    m_DistortionService.GetAbsolutePositionOutsideMM(m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels));

                CreateLanes(count, left, left + (widthMM * count));
            }
            else
            {
                var left = m_Lanes[0].LeftMM;
                CreateLanes(count, left, left + (widthMM * count));
            }
        }

        public void SetLanes(int count, double leftMM, double widthMM)
        {
            CreateLanes(count, leftMM, leftMM + (widthMM * count));
        }

        public void SetLanes(double left, IEnumerable<double> widths)
        {
            // Left is clamped to the stripe, widths are truncated in order until the total fits,
            // then the whole block is shifted left so its right edge does not pass MaxRightMM.
            var prospectiveLanes = new List<Lane>();


            if (left < MinLeftMM)
            {
                left = MinLeftMM;
            }

            // We'll suppress too-wide lanes, then if the lanes can't fit, just make it fit
            var maxTotalWidth = MaxRightMM - MinLeftMM;
            var totalWidth = widths.Sum();

            // If we go past max stripe, then suppress
            if (totalWidth > maxTotalWidth)
            {
                // Suppress lane widths
                var tempWidths = new List<double>();
                double total = 0;

                foreach (double width in widths)
                {
                    // Widths are kept in order until one no longer fits: with a 100 mm stripe,
                    // [40, 40, 40] becomes [40, 40] with a total of 80.
                    if (total + width <= maxTotalWidth)
                    {
                        tempWidths.Add(width);
                        total += width;
                    }
                    else
                    {
                        break;
                    }
                }

                // When even the first width does not fit, a single lane of the full requested
                // total is used instead.
                if (tempWidths.Count == 0)
                {
                    tempWidths.Add(totalWidth);
                    total = totalWidth;
                }

                totalWidth = total;

                widths = tempWidths;
            }

            // If we go past max position, then move to max position
            if (left + totalWidth > MaxRightMM)
            {
                left = MaxRightMM - totalWidth;
            }

            bool first = true;
            foreach (double width in widths)
            {
                if (first)
                {
                    prospectiveLanes.Add(new Lane(this, left, width, true));
                    first = false;
                    continue;
                }

                prospectiveLanes.Add(new Lane(this, prospectiveLanes.Last(), width, true));
            }

            SubscribeLanes(prospectiveLanes);
        }

  
        /// <summary>
        /// Builds lanes exactly as given, with no clamping, each tuple supplying a width and an
        /// enabled flag.
        /// </summary>
        internal void SetLanes(double left, IEnumerable<(double, bool)> widths)
        {
            var prospectiveLanes = new List<Lane>();

            bool first = true;
            foreach (var width in widths)
            {
                if (first)
                {
                    prospectiveLanes.Add(new Lane(this,  left, width.Item1, width.Item2));
                    first = false;
                    continue;
                }

                prospectiveLanes.Add(new Lane(this, prospectiveLanes.Last(), width.Item1, width.Item2));
            }

            SubscribeLanes(prospectiveLanes);
        }
        
        public void SetLanes(IWebLane[] lanes)
        {
            if (lanes == null)
            {
                throw new ArgumentNullException(nameof(lanes));
            }

            // Only the first lane's LeftMM is used; later lanes are chained to the previous lane's
            // right edge, so gaps between the given lanes are not kept.
            var prospectiveLanes = new List<Lane>();

            bool first = true;
            foreach (var lane in lanes)
            {
                if (first)
                {
                    prospectiveLanes.Add(new Lane(this, lane.LeftMM, lane.WidthMM, lane.Enabled));
                    first = false;
                    continue;
                }

                prospectiveLanes.Add(new Lane(this, prospectiveLanes.Last(), lane.WidthMM, lane.Enabled));
            }

            SubscribeLanes(prospectiveLanes);
        }

        public void ClearLanes()
        {
            // Back to a single lane across the whole stripe
            var left = m_DistortionService.GetAbsolutePositionOutsideMM(0);
            var right = m_DistortionService.GetAbsolutePositionOutsideMM(m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels);
            CreateLanes(1, left, right);
        }

        // rotated is whether positionsView is reference to the screen (rotated == false) or camera (rotated == true)
        // Positions outside the web (webLeft to webRight, same coordinates) are clipped onto its edge.
        public void SetLanes(IEnumerable<int> positionsView, bool rotated = false, int webLeft = 0, int webRight = int.MaxValue)
        {
            var right = m_LaneDividerSettings.StripeWidthTotalNumberOfUsedPixels;

            // Each position is clipped to the web range, mirrored against the used pixel count
            // when rotated, converted to millimetres and finally sorted ascending.
            var newLanePositions = positionsView.Select(p => Math.Min(Math.Max(p, webLeft), webRight))
                .Select(p => m_DistortionService.GetAbsolutePositionOutsideMM(rotated ? right - p : p));

            CreateLanesEquidistant(newLanePositions.OrderBy(x => x));
        }

        public void Initialize()
        {
            // A second call after success does nothing, so event handlers are attached only once.
            if (Initialized)
            {
                return;
            }

            m_DistortionService = ServiceExtensions.Services[ServiceType.Distortion] as IDistortionService;
            m_SelectedWebViewingSettings = ServiceExtensions.Settings[SettingsType.WebViewing] as IWebViewingSettings;
            m_AutoMatrixDetectionSettings = ServiceExtensions.Settings[SettingsType.AutoMatrixDetection] as IZoneProcessingAutoMatrixDetectionSystemSettings;
            m_LaneDividerSettings = ServiceExtensions.Settings[SettingsType.LaneDivider] as ILaneDividerSettings;
            m_DistortionOffsetSettings = ServiceExtensions.Settings[SettingsType.DistortionOffset] as IDistortionOffsetSettings;
            m_StatusMessageService = ServiceExtensions.Services[ServiceType.StatusMessage] as IStatusMessageService;
            m_UserIOConversionService = ServiceExtensions.Services[ServiceType.UserIOConversion] as IUserIOConversionService;

            // Handlers and the initial lanes are set up only when every lookup succeeded;
            // otherwise a later call can retry.
            if (Initialized)
            {
                m_SelectedWebViewingSettings.PropertyChanged += OnWebViewingSettingsChanged;
                m_LaneDividerSettings.PropertyChanged += OnLaneDividerSettingsChanged;
                m_DistortionOffsetSettings.PropertyChanged += OnDistortionOffsetSettingsChanged;

                // The initial layout comes from the stored divider positions and disabled indices.
                var prospectiveLanes = m_LaneDividerSettings.GetLanes(this);
                SubscribeLanes(prospectiveLanes);
            }
        }

        private void OnDistortionOffsetSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IDistortionOffsetSettings.WebOffsetMM):

                    //Get lane offset and fire LanesChanged
                    var offset = GetLaneOffset();
                    // Lanes are rebuilt from the stored positions shifted by the amount that
                    // brings the current outer edges back inside the stripe.
                    var lanes = m_LaneDividerSettings.GetLanes(this, offset);

                    // If lanes changed then LanesChanged was already fired so don't fire again.
                    if(!SubscribeLanes(lanes))
                    {
                        // LanesChanged is still raised when the rebuilt lanes equal the current
                        // ones, and SubscribeLanes already raised it when they differ.
                        FireLaneChange();
                    }

                    // Set status message
                    var webOffset = m_UserIOConversionService.MMToUser(m_DistortionOffsetSettings.WebOffsetMM, (string)null);
                    var sunit = m_UserIOConversionService.UserUnitMM;

                    m_StatusMessageService.SetText(Resources.WEB_OFFSET + ": " + webOffset + " " + sunit, StatusMessageTypes.GeneralMachineInformation);

                    break;
            }
        }

        private double GetLaneOffset()
        {
            // Example: with MinLeftMM 0 and lanes starting at -5 the offset is +5; the left side
            // is checked first, and lanes already inside give 0.
            var min = MinLeftMM;
            var max = MaxRightMM;

            var itemLeft = LeftMM;
            var itemRight = RightMM;

            if (itemLeft < min)
            {
                return min - itemLeft;
            }
            else if (itemRight > max)
            {
                return max - itemRight;
            }
            else
            {
                return 0;
            }

        }

        private void OnLaneDividerSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name signals that all properties changed, so the lanes are
            // reloaded from the stored positions.
            switch (e.PropertyName)
            {
                // Only a change of all settings rebuilds the lanes:
                case null:
                case "":
                    {
                        var lanes = m_LaneDividerSettings.GetLanes(this);
                        SubscribeLanes(lanes);
                    }
                    break;
            }
        }

        private bool HasIdenticalLanesWithoutBounds(List<Lane> lanes)
        {
            // Needs at least three lanes, so at least one inner lane exists, and a positive
            // tolerance.
            if (lanes.Count < 3 || m_AutoMatrixDetectionSettings.EquidistanceLaneTolerance <= 0)
            {
                return false;
            }

            var smallest = double.MaxValue;
            var biggest = double.MinValue;

            // Don't consider bounds
            for (int i = 1; i < lanes.Count - 1; i++)
            {
                var width = lanes[i].WidthMM;

                if (width < smallest)
                {
                    smallest = width;
                }

                if (width > biggest)
                {
                    biggest = width;
                }
            }

            // Inner widths count as equal when the smallest scaled by 1 + tolerance still exceeds
            // the biggest, e.g. tolerance 0.1 with inner widths 50 and 54 gives 55 > 54.
            return (smallest * (1 + m_AutoMatrixDetectionSettings.EquidistanceLaneTolerance)) > biggest;
        }

        private void CreateLanes(int count, double left, double right)
        {
            // Count is clamped to 1..MaxNumberOfLanes before the span is divided.
            if (count > m_LaneDividerSettings.MaxNumberOfLanes)
            {
                count = m_LaneDividerSettings.MaxNumberOfLanes;
            }
            if (count < 1)
            {
                count = 1;
            }

            var prospectiveLanes = new List<Lane>();

            var width = Math.Abs(right - left);

            if (count == 1)
            {
                // A single lane takes the given span as is, without clamping to the stripe.
                prospectiveLanes.Add(new Lane(this, Math.Min(left, right), width, true));
            }
            else
            {
                // For several lanes the block is first shifted left to end at MaxRightMM; if it
                // then starts before MinLeftMM it is reset to span the whole stripe.
                var pos = Math.Min(left, right);

                // If we'd go past the max, then back up to fit it.
                if ((pos + width) > MaxRightMM)
                {
                    pos -= (pos + width) - MaxRightMM;
                }

                // If we go below the minimum, then suppress the width and fit it.
                if (pos < MinLeftMM)
                {
                    pos = MinLeftMM;
                    width = (MaxRightMM - MinLeftMM);
                }

                // Lanes get equal widths, e.g. a 300 mm span with 3 lanes gives three 100 mm
                // lanes.
                var w = width / count;

                prospectiveLanes.Add(new Lane(this, pos, w, true));

                for (int i = 1; i < count; i++)
                {
                    prospectiveLanes.Add(new Lane(this, prospectiveLanes.Last(), w, true));
                }
            }

            SubscribeLanes(prospectiveLanes);
        }

        private void CreateLanesEquidistant(IEnumerable<double> positionsMM)
        {
            // GetLanes clamps, merges narrow lanes and caps the count first, so the list always
            // holds at least one lane.
            var lanes = m_LaneDividerSettings.GetLanes(positionsMM.ToArray(), this);

            if (m_AutoMatrixDetectionSettings.BoundaryDetectionEnabled)
            {
                // Two detected lanes become two equal halves of their combined span.
                if (lanes.Count == 2)
                {
                    // Ignore and merge
                    CreateLanes(2, lanes[0].LeftMM, lanes[0].RightMM + lanes[1].WidthMM);
                    return;
                }
                // Example: widths [30, 50, 52, 20] starting at 0 give (132 - 30) / 2 = 51,
                // beginning -21, and four 51 mm lanes from -21 to 183, shifted inside the stripe
                // by CreateLanes.
                if (HasIdenticalLanesWithoutBounds(lanes))
                {
                    // Go equidistant
                    var equidistant = (lanes[lanes.Count - 1].LeftMM - lanes[0].RightMM) / (lanes.Count - 2);   // Don't use bounds for average
                    var beginning = lanes[0].RightMM - equidistant;

                    CreateLanes(lanes.Count, beginning, beginning + (equidistant * lanes.Count));
                    return;
                }

                SubscribeLanes(lanes);
                return;
            }

            // Without boundary detection the outer lanes keep their measured widths and only the
            // inner lanes take the average width, placed through the clamping SetLanes overload.
            if (HasIdenticalLanesWithoutBounds(lanes))
            {
                var equidistant = (lanes[lanes.Count - 1].LeftMM - lanes[0].RightMM) / (lanes.Count - 2);   // Don't use bounds for average

                var widths = new List<double> { lanes[0].WidthMM };
                widths.AddRange(Enumerable.Repeat(equidistant, lanes.Count - 2));
                widths.Add(lanes[lanes.Count - 1].WidthMM);

                SetLanes(lanes[0].LeftMM, widths);
                return;
            }

            SubscribeLanes(lanes);
        }

        private bool SubscribeLanes(List<Lane> lanes)
        {
            // The list must hold at least one lane, because AssertOneEnabledLane reads m_Lanes[0]
            // when none is enabled.
            if (lanes == null)
            {
                throw new ArgumentNullException(nameof(lanes));
            }

            var subscribe = false;

            if (lanes.Count == m_Lanes.Count)
            {
                // Lanes are compared pairwise by exact LeftMM, WidthMM and Enabled; a different
                // count, or any difference, adopts the new list.
                for (int i = lanes.Count - 1; i >= 0; i--)
                {
                    var current = lanes[i];
                    var previous = m_Lanes[i];

                    if (!(current.LeftMM == previous.LeftMM && current.WidthMM == previous.WidthMM) 
                        || !(current.Enabled == previous.Enabled))
                    {
                        subscribe = true;
                        break;
                    }
                }
            }
            else
            {
                subscribe = true;
            }

            if (subscribe)
            {
                foreach (var lane in lanes)
                {
                    lane.LaneChanged += OnLaneChanged;
                }

                // m_Lanes is replaced before the enabled check and mask are computed, because both
                // read m_Lanes.
                m_Lanes = lanes;
                AssertOneEnabledLane();
                m_EnabledLanesMask = GetEnabledMask();

                FireLaneChange();
            }

            // True when the new lanes were adopted and LanesChanged was raised.
            return subscribe;
        }

        // If you call this method before actually forcing the lane to move,
        // the return value is the amount you're allowed to move by (mm),
        // in the correct direction. If the return is 0, then there is nothing
        // to do; the lanes are already axis-collided...
        public double LimitMoveDistanceMM(double dist)
        {
            // Throws when the lanes already lie outside the stripe. Example: with MinLeftMM 0 and
            // LeftMM 3, a move of -5 is reduced to -3.
            var min = MinLeftMM;
            var max = MaxRightMM;

            var left = LeftMM;
            var right = RightMM;

            if (left < min || right > max)
            {
                throw new InvalidOperationException("bad lane configuration detected.");
            }

            // overcorrect
            if (dist < 0)
            {
                var dleft = min - left;

                if (dist < dleft)
                {
                    dist = dleft;
                }
            }
            else if (dist != 0)
            {
                var dright = max - right;

                if (dist > dright)
                {
                    dist = dright;
                }
            }

            return dist;
        }

        /// <summary>
        /// Settings are written before the event, so listeners reading the settings see the new
        /// positions; allChanged is false only for an edit to a single lane.
        /// </summary>
        private void FireLaneChange(bool allChanged = true)
        {
            m_LaneDividerSettings.SetLanes(m_Lanes);
            LanesChanged(this, allChanged);
        }

        /// <summary>
        /// Runs when one lane raises LaneChanged; the lane list stays the same, so only the enabled
        /// check, mask and notification are redone.
        /// </summary>
        private void OnLaneChanged()
        {
            AssertOneEnabledLane();
            m_EnabledLanesMask = GetEnabledMask();

            FireLaneChange(false);
        }

        /// <summary>
        /// Sets the m_Enabled field directly rather than the Enabled property.
        /// </summary>
        private void AssertOneEnabledLane()
        {
            for (int i = 0; i < m_Lanes.Count; i++)
            {
                if (m_Lanes[i].m_Enabled)
                {
                    return;
                }

            }
            // if no lane was enabled, enable the first lane.
            m_Lanes[0].m_Enabled = true;

        }

        private void OnWebViewingSettingsChanged(object sender, PropertyChangedEventArgs e)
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
            // Rotating and mirroring both flip the axis, so doing both cancels out. JALTELIO gives the
            // net flip.
            var rotate = m_SelectedWebViewingSettings.RotateLiveImage ^ m_SelectedWebViewingSettings.MirrorLeftRight;

            // LanesChanged is raised only when the net flip changes; the lane positions themselves
            // are not rebuilt. Returns whether it was raised.
            if (rotate != m_Rotated)
            {
                m_Rotated = rotate;
                FireLaneChange(true);
                return true;
            }

            return false;
        }

        private UInt32 GetEnabledMask()
        {
            // Example: lanes 0 and 2 enabled and lane 1 disabled give 0b101, which is 5.
            UInt32 result = 0;

            for (var i = 0; i < m_Lanes.Count; i++)
            {
                var current = m_Lanes[i];

                if (current.Enabled)
                {
                    result |= (UInt32)(1 << i);
                }

            }

            return result;

        }
    }
}

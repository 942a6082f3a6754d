/*
 * Converts lane divider positions between view (user-control) pixels, reference-image pixels and
 * millimetres, and stores them in GD.Settings and the roll settings. RecalculateUserLanes scales
 * view positions to reference pixels for RecalculateReferenceLanes, which may snap them to equal
 * spacing and reports whether boundaries or lanes differ from the stored ones. UpdateLanes then
 * writes the resulting triples back.
 */
using JalbeNix.ServiceRegistry;
using Brilato.Core.Lanes;
using AuxiliaryFunctions;
using TubeContracts;
using TubeContracts.Structs;
using System;
using System.Collections.Generic;
using System.Linq;
using TubeContracts.Configuration;

namespace Brilato.Core
{
    public static class LaneUtils
    {
        /// <summary>
        /// Dividing by UserControlScale turns view x into reference pixels, e.g. view 512 at scale
        /// 0.25 gives 2048.
        /// </summary>
        public static (int view, int reference, double mm)[] RecalculateUserLanes(IEnumerable<int> lanes, out bool boundariesChanged, 
            out bool lanesChanged, bool forceBoundaryDetection = false)
        {
            return RecalculateReferenceLanes(lanes.Select(l => l / UserControlScale), out boundariesChanged, out lanesChanged, forceBoundaryDetection);
        }

        public static (int view, int reference, double mm)[] RecalculateReferenceLanes(IEnumerable<double> lanes,
            out bool boundariesChanged, out bool lanesChanged, bool forceBoundaryDetection = false)
        {            
            // Equal spacing and both change flags apply only when boundary detection is enabled or
            // forced; otherwise the lanes pass through unchanged and both flags are false.
            bool setInspectionLanes = forceBoundaryDetection || AutoMatrixDetectionSettings.BoundaryDetectionEnabled;
            var currentLanes = setInspectionLanes ? GetEquidistantRefLanes(lanes.ToArray()) : lanes.ToArray();

            List<(int view, int reference, double mm)> result = new List<(int, int, double)>();
            foreach(var lane in currentLanes)
            {
                // Each lane gives a clamped view position, a clamped reference pixel and a
                // millimetre value; with window 1024 and 4096 used pixels, lane 2050.4 gives view
                // 513 and reference 2050.
                result.Add((
                    view: Math.Min(GD.Settings.UserControlWindowWidth, Math.Max(0, (int)Math.Round(lane * UserControlScale))),
                    reference: Math.Min(StripeCameraSettings.StripeWidthTotalNumberOfUsedPixels, Math.Max(0,(int)Math.Round(lane))),
                    mm: PX2MM(lane)
                    ));
            }
            
            boundariesChanged = setInspectionLanes && HaveBoundariesChanged(result);
            lanesChanged = setInspectionLanes && HaveLanesChanged(result);
            return result.ToArray();                       
        }

        public static void UpdateLanes((int view, int reference, double mm)[] lanes)
        {
            // Entries are dividers, so n dividers bound n-1 lanes; the last divider is the right
            // boundary and is stored disabled.
            int laneCount = lanes.Length - 1;
            // Need to have ordered by view coordinates here for the calculation of the laneWidths and to have the viewmodel lanes in the correct order
            lanes = lanes.Select(l => l).OrderBy(x => x.view).ToArray();

            // set view lanes
            var laneStructs = new LANEstruc[GD.Settings.Lanes.Length];
            // laneStructs is sized from the existing GD.Settings.Lanes, so the divider count must
            // not exceed it; entries past the dividers keep default values.
            for (int i = 0; i < lanes.Length; i++)
            {
                laneStructs[i].left_pos = lanes[i].view;
                laneStructs[i].enabled = i < laneCount;
            }
            // Each width is the gap to the next divider, e.g. views 100, 300, 500 give two lanes
            // of width 200.
            for (int i = 0; i < laneCount; i++)
                laneStructs[i].width = laneStructs[i + 1].left_pos - laneStructs[i].left_pos;
            GD.Settings.Lanes = laneStructs;
            
            // set inspection lanes
            m_RollSettings.NumberOfLanes = laneCount;
            for (int i = 0; i < lanes.Length; i++)
                GD.Settings.LaneDividerPositionsOnReferenceImage[i] = lanes[i].reference;            
        }
       
        /// <summary>
        /// Returns equalised positions, sorted and converted back to pixels, or the input array
        /// unchanged when the inner spacing is not uniform.
        /// </summary>
        static double[] GetEquidistantRefLanes(double[] refLanes)
        {
            // convert to mm positions and order ascending
            double[] mmLanes = refLanes.Select(l => PX2MM(l)).OrderBy(x => x).ToArray();

            // set the lane distance equidistant if all but the first and the last lane are identical
            if (HasIdenticalLanes(mmLanes))
            {
                // only three lanes
                if (mmLanes.Length == 3)
                {
                    // With three dividers the outer ones are mirrored around the middle using the
                    // left gap, e.g. 10, 50, 120 becomes 10, 50, 90.
                    double laneDistance = mmLanes[1] - mmLanes[0];
                    mmLanes[0] = mmLanes[1] - laneDistance;
                    mmLanes[2] = mmLanes[1] + laneDistance;
                }
                else
                {
                    // calculate equidistant lane distance
                    double laneDistance = (mmLanes[mmLanes.Length - 2] - mmLanes[1]) / (mmLanes.Length - 3);
                    // left first lane
                    mmLanes[0] = Math.Max(0, mmLanes[1] - laneDistance);
                    // set the other lanes
                    for (int i = 2; i < mmLanes.Length; ++i)
                        mmLanes[i] = mmLanes[1] + (i - 1) * laneDistance;
                }
                // Spread branch example: 5, 20, 40, 60, 95 mm gives step (60-20)/2 = 20 and 0, 20,
                // 40, 60, 80, where the first value is clamped at 0.
                return mmLanes.Select(l => MM2PX(l)).ToArray();
            }
            return refLanes;
        }

        /// <summary>
        /// Outer gaps are ignored; gaps from the second to the second-to-last divider count as
        /// uniform when the smallest times one plus EquidistanceLaneTolerance exceeds the largest,
        /// e.g. tolerance 0.1 accepts 20 and 21.5.
        /// </summary>
        static bool HasIdenticalLanes(double[] lanes)
        {
            // Fewer than three dividers leave nothing to equalise; exactly three have one inner
            // divider and always qualify.
            if (lanes.Length < 3) return false;
            double minLaneDistance = double.MaxValue;
            double maxLaneDistance = double.MinValue;
                        
            // all inner lanes have the same distance don't recalculate 
            if (lanes.Length == 3) return true;

            // use difference calculation to compare lanes
            for (int i = 2; i < lanes.Length - 1; ++i)
            {
                double diff = lanes[i] - lanes[i - 1];
                if (diff < minLaneDistance)
                    minLaneDistance = diff;
                if (diff > maxLaneDistance)
                    maxLaneDistance = diff;
            }

            // if the max lane distance and the min lane distance are not similar the lanes are not identical
            return minLaneDistance * (1 + AutoMatrixDetectionSettings.EquidistanceLaneTolerance) > maxLaneDistance;
        }

        static bool HaveBoundariesChanged(List<(int view, int reference, double mm)> result)
        {
            // The smallest and largest view positions are compared with the stored left and right
            // boundaries.
            int[] boundary = result.Select(r => r.view).OrderBy(x => x).ToArray();
            return GD.Settings.LeftLaneBoundary != boundary[0] || GD.Settings.RightLaneBoundary != boundary[result.Count - 1] ;
        }

        static bool HaveLanesChanged(List<(int view, int reference, double mm)> result)
        {
            // Checked in result order: every entry but the last against the stored lane left edge,
            // the last against the right boundary.
            for (int i = 0; i < result.Count-1; ++i)            
                if (GD.Settings.Lanes[i].left_pos != result[i].view)                    
                    return true;            
            return GD.Settings.RightLaneBoundary != result[result.Count - 1].view;     
            
        }

        /// <summary>
        /// Without distortion calibration millimetres equal pixels; when calibrated, the pixel
        /// value is truncated to int before conversion.
        /// </summary>
        static double PX2MM(double px)
        {
            if (m_distortion.Calibrated)
                return m_distortion.GetAbsolutePositionOutsideMM((int)px);
            return px;
        }

        /// <summary>
        /// Inverse of PX2MM, and an identity when the distortion service is not calibrated.
        /// </summary>
        static double MM2PX(double mm)
        {
            if (m_distortion.Calibrated)
                return m_distortion.GetAbsolutePositionOutsidePX(mm);
            return mm;
        }

        /// <summary>
        /// View pixels per reference pixel, e.g. 1024 / 4096 = 0.25.
        /// </summary>
        private static double UserControlScale => (double)GD.Settings.UserControlWindowWidth / (double)StripeCameraSettings.StripeWidthTotalNumberOfUsedPixels;

        /// <summary>
        /// These lookups run on every access and yield null if the registry entry has another type.
        /// </summary>
        static JalbeNix.ServiceRegistry.IDistortionService m_distortion => ServiceExtensions.Services[ServiceType.DistortionService] as IDistortionService;
        static IRollSettings m_RollSettings => ServiceExtensions.Settings[SettingsType.RollSettings] as IRollSettings;

        static StripeCameraSettings StripeCameraSettings => ServiceExtensions.Settings[SettingsType.StripeCameraSettings] as StripeCameraSettings;
        static AutoMatrixDetectionSettings AutoMatrixDetectionSettings => ServiceExtensions.Settings[SettingsType.AutoMatrixDetectionSettings] as AutoMatrixDetectionSettings;
    }

 

}

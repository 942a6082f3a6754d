/*
 * Represents one lane boundary bound to a RotatingLane: the lane's left edge, or its right edge
 * for the last divider. Getters read the lane's screen, camera or undistorted position. Each
 * setter acts only on a real change and hands the target property name to Move. Move either sets
 * that property on the lane by reflection, shifting this boundary alone, or, with MoveTogether,
 * turns the requested change into a mm distance and shifts all lanes or the web offset. The status
 * line then shows the divider's position in user units.
 */
using System.Collections.Generic;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace JalbeNix.Lanes
{
    /// <summary>
    /// API for a lane divider ensures that distance between lanes is at least LaneDividerSettings.MinLaneWidthMM.
    /// </summary>
    internal class LaneDivider : ILaneDivider
    {
        private readonly int m_index;
        private readonly RotatingLane m_Lane;
        /// <summary>
        /// Factor used by Move to bring screen values back to camera pixels.
        /// </summary>
        private readonly double m_ScreenToCamScaling;
        private readonly bool m_IsLastDivider;

        public double MM => m_IsLastDivider ? m_Lane.RightMM : m_Lane.LeftMM;
        /// <summary>
        /// Read by Move: together shifts every lane, or the web offset when MoveWeb is also set and
        /// allowed.
        /// </summary>
        public bool MoveTogether { get; set; }
        public bool MoveWeb { get; set; }

        private static ILaneService LaneService => Services[ServiceType.LaneService] as ILaneService;

        public LaneDivider(int index, RotatingLane lane, bool lastDivider, double screenToCamScaling)
        {
            m_index = index;
            m_Lane = lane;
            m_IsLastDivider = lastDivider;
            m_ScreenToCamScaling = screenToCamScaling;
        }

        public void Remove()
        {
            // The divider's own index is passed on, so the lane removes the boundary this divider
            // stands for.
            m_Lane.Remove(m_index);
        }

        public void ForceRefresh()
        {
            // Raises the underlying Lane's change event even though nothing moved.
            m_Lane.m_Lane.FireLaneChanged();
        }

        public int Screen
        {
            set
            {
                if (Screen != value)
                {
                    if (m_IsLastDivider)
                    {
                        Move(nameof(Lane.RightScreen), value);
                    }
                    else
                    {
                        Move(nameof(Lane.LeftScreen), value);
                    }
                }
            }

            get => m_IsLastDivider ? m_Lane.RightScreen : m_Lane.LeftScreen;
        }

        public int Reference
        {
            set
            {
                if (value != Reference)
                {
                    if (m_IsLastDivider)
                    {
                        Move(nameof(Lane.RightCam), value);
                    }
                    else
                    {
                        Move(nameof(Lane.LeftCam), value);
                    }
                }
            }

            get => m_IsLastDivider ? m_Lane.RightCam : m_Lane.LeftCam;
        }

        public int UndistortedReference
        {
            set
            {
                if (value != UndistortedReference)
                {
                    if (m_IsLastDivider)
                    {
                        Move(nameof(Lane.UndistortedRightCam), value);
                    }
                    else
                    {
                        Move(nameof(Lane.UndistortedLeftCam), value);
                    }
                }
            }

            get => m_IsLastDivider ? m_Lane.UndistortedRightCam : m_Lane.UndistortedLeftCam;
        }

        private static IDistortionService DistortionService => Services[ServiceType.DistortionService] as IDistortionService;

        private static IDistortionOffsetSettings DistortionOffsetSettings => Settings[SettingsType.DistortionOffsetSettings] as IDistortionOffsetSettings;

        private IUserIOConversionService UserIOConversionService => Services[ServiceType.UserIOConversionService] as IUserIOConversionService;
        private IStatusMessageService StatusMessageService => Services[ServiceType.StatusMessageService] as IStatusMessageService;

        /// <summary>
        /// CallerMemberName gives the name of the property whose setter called, so only Screen
        /// triggers the screen-to-camera division.
        /// </summary>
        private void Move(string propertyName, int value, [CallerMemberName] string caller = "")
        {
            // Looked up on the RotatingLane's runtime type by a name taken from Lane, so that type
            // must expose a property of the same name.
            var lanePositionChanger = m_Lane.GetType().GetProperty(propertyName);

            if (MoveTogether)
            {
                int current = (int)lanePositionChanger.GetValue(m_Lane);

                // We need the screen coordinates before converting to MM.
                if (caller == nameof(Screen))
                {
                    value = (int)Math.Round(value / m_ScreenToCamScaling);
                    current = (int)Math.Round(current / m_ScreenToCamScaling);
                }

                // Undistord camera pixels and position to calculate the move distance helps to get more exact action/
                // e.g. if move distance leads to a change of 0.1 camera pixel (change is possible though position is not 
                // because of distortion)
                if (m_Lane.Rotated)
                {
                    // Mirrored against MaxRightCam so the distance is measured in unrotated camera
                    // pixels.
                    var maxRightCam = LaneService.MaxRightCam;
                    value = maxRightCam - value;
                    current = maxRightCam - current;
                }

                double currentMM = DistortionService.GetAbsolutePositionOutsideMM(current);
                double sepCurrentMM = DistortionService.GetAbsolutePositionOutsideMM(value);
                // Example: if the current pixel maps to 50 mm and the target to 62 mm, the lanes
                // or the web move by 12 mm.
                double MM = sepCurrentMM - currentMM;

                if (MoveWeb && DistortionOffsetSettings.AllowWebMovement)
                {
                    // The distance is limited before being subtracted from WebOffsetMM; any
                    // exception resets the offset to 0.
                    try
                    {
                        MM = LaneService.LimitMoveDistanceMM(MM);
                        DistortionOffsetSettings.WebOffsetMM -= MM;
                    }
                    catch
                    {
                        DistortionOffsetSettings.WebOffsetMM = 0;
                    }
                }
                else
                {
                    m_Lane.MoveAllLanesMM(MM);
                    UpdateStatusMessage(LaneService.LeftMM);
                }
            }
            else
            {
                // Moves just this boundary; the value needs no conversion because it is already in
                // the units of the named property.
                lanePositionChanger.SetValue(m_Lane, value);
                UpdateStatusMessage(MM);
            }
        }

        private void UpdateStatusMessage(double pos)
        {
            // Shows this divider's MM converted to user units at low severity.
            var nMM = UserIOConversionService.MMToUser(MM);
            var unit = UserIOConversionService.UserUnitMM;
            StatusMessageService.SetText($"{Resources.LANE_POSITION}: {nMM} {unit}", StatusMessageSeverity.Low);
        }
    }
}

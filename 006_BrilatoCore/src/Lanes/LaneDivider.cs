/*
 * Turns a change of one lane edge, given in screen or camera pixels, into lane or web movement.
 * Each divider reads the left edge of its lane, or the right edge for the last divider. On a
 * change it either moves that single edge through reflection or, with MoveTogether, converts the
 * change into a mm distance applied to the whole lane set or to the web offset. Shared services
 * are fetched from static registries on every access.
 */
using Brilato.Core.Distortion;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using System.Reflection;
using System.Runtime.CompilerServices;
using TubeResources;

namespace Brilato.Core.Lanes
{
    internal class LaneDivider : ILaneDivider
    {
        public LaneDivider(int index, RotatingLane lane, bool lastDivider, double screenToCamScaling)
        {
            m_index = index;
            m_Lane = lane;
            m_IsLastDivider = lastDivider;
            m_ScreenToCamScaling = screenToCamScaling;
        }

        public double MM
        {
            get
            {
                return m_IsLastDivider ? m_Lane.RightMM : m_Lane.LeftMM;
            }
        }

        public bool MoveTogether { get; set; }
        public bool MoveWeb { get; set; }

        public int Screen
        {
            get
            {
                return m_IsLastDivider ? m_Lane.RightScreen : m_Lane.LeftScreen;
            }
            set
            {
                if (Screen != value)
                {
                    if (m_IsLastDivider)
                    {
                        Move(nameof(RotatingLane.RightScreen), value);
                    }
                    else
                    {
                        Move(nameof(RotatingLane.LeftScreen), value);
                    }
                }
            }
        }

        public int Reference
        {
            get
            {
                return m_IsLastDivider ? m_Lane.RightCam : m_Lane.LeftCam;
            }
            set
            {
                if (value != Reference)
                {
                    if (m_IsLastDivider)
                    {
                        Move(nameof(RotatingLane.RightCam), value);
                    }
                    else
                    {
                        Move(nameof(RotatingLane.LeftCam), value);
                    }
                }
            }
        }

        /// <summary>
        /// propertyName picks the lane edge and value is in that property's units; caller receives
        /// the calling property's name, Screen or Reference, which decides whether values are
        /// scaled to camera pixels.
        /// </summary>
        private void Move(string propertyName, int value, [CallerMemberName] string caller = "")
        {
            PropertyInfo prop = m_Lane.GetType().GetProperty(propertyName);

            if (MoveTogether)
            {
                // Old and new positions pass through the same conversions so only their mm
                // difference is used.
                var oldvalue = (int)prop.GetValue(m_Lane);

                if (caller == "Screen")
                {
                    value = (int)System.Math.Round(value / m_ScreenToCamScaling);
                    oldvalue = (int)System.Math.Round(oldvalue / m_ScreenToCamScaling);
                }

                // For a rotated lane both positions are mirrored about MaxRightCam before the mm
                // lookup, e.g. with max 4000, pixel 1000 becomes 3000.
                if (m_Lane.Rotated)
                {
                    int max = LaneService.MaxRightCam;
                    value = max - value;
                    oldvalue = max - oldvalue;
                }

                var left = DistortionService.GetAbsolutePositionOutsideMM(oldvalue);
                var right = DistortionService.GetAbsolutePositionOutsideMM(value);

                var move = right - left;

                // With web movement allowed, the limited distance is subtracted from WebOffsetMM,
                // shifting the web reference instead of the lanes; any exception resets the offset
                // to 0.
                if (MoveWeb && DistortionOffsetSettings.AllowWebMovement)
                {
                    try
                    {
                        move = LaneService.LimitMoveDistanceMM(move);
                        DistortionOffsetSettings.WebOffsetMM -= move;
                    }
                    catch
                    {
                        DistortionOffsetSettings.WebOffsetMM = 0;
                    }
                }
                else
                {
                    m_Lane.MoveAllLanesMM(move);
                    UpdateStatusMessage(LaneService.LeftMM);
                }
            }
            else
            {
                // Without MoveTogether only this edge moves, through the lane's own setter and its
                // clamping.
                prop.SetValue(m_Lane, value);
                UpdateStatusMessage(MM);
            }
        }

        private void UpdateStatusMessage(double pos)
        {
            // The text shows the divider's current MM converted to the user's unit.
            string posStr = UserIOConversionService.MMToUser(MM);
            string unit = UserIOConversionService.UserUnitMM;
            StatusMessageService.SetText(UserMessages.LANE_POSITION + ": " + posStr + " " + unit, JalbeNix.ServiceRegistry.UserIO.StatusMessage.NotificationLevel);
        }

        public void Remove()
        {
            m_Lane.Remove(m_index);
        }

        public void ForceRefresh()
        {
            // Raises LaneChanged on the inner lane without changing any position.
            m_Lane.m_Lane.FireLaneChanged();
        }

        private int m_index;
        private RotatingLane m_Lane;
        private double m_ScreenToCamScaling;
        private bool m_IsLastDivider;

        private static JalbeNix.ServiceRegistry.ILaneService LaneService => JalbeNix.ServiceRegistry.ILaneServiceExtensions.LaneService;

        private static JalbeNix.ServiceRegistry.IDistortionService DistortionService => JalbeNix.ServiceRegistry.IDistortionServiceExtensions.DistortionService;

        private static DistortionOffsetSettings DistortionOffsetSettings => ISystemSettingsExtensions.DistortionOffsetSettings;

        private IUserIOConversionService UserIOConversionService => IUserIOConversionServiceExtensions.UserIOConversionService;

        private IStatusMessageService StatusMessageService => IStatusMessageServiceExtensions.StatusMessageService;
    }
}

/*
 * Shows a Lane through ILane, optionally mirrored. When rotated, camera and screen edges are
 * reflected across the used stripe width and the control width: each getter subtracts the opposite
 * underlying edge from the total, and each setter reverses that before writing, so reads and
 * writes stay consistent. Widths, Index and Enabled pass straight through. Undistorted edges go
 * through the registered distortion service.
 */
using JalbeNix.ServiceRegistry;
using System;
using System.Diagnostics;
using TubeContracts.Inspection;

namespace JalbeNix.Lanes
{
    [DebuggerDisplay("Index={Index}, LeftMM={m_Lane.LeftMM}, WidthMM={m_Lane.WidthMM}, LeftCam={LeftCam}, WidthCam={WidthCam}, LeftScreen={LeftScreen}, WidthScreen={WidthScreen}, Rotated={m_Rotate}")]
    internal class RotatingLane : ILane
    {
        internal Lane m_Lane;

        private readonly bool m_Rotate;

        public RotatingLane(Lane lane, bool rotate)
        {
            m_Rotate = rotate;
            m_Lane = lane;
        }

        public bool Rotated => m_Rotate;

        public int Index => m_Lane.Index;
        public bool Enabled { get => m_Lane.Enabled; set => m_Lane.Enabled = value; }
        public int WidthCam => m_Lane.WidthCam;

        /// <summary>
        /// Example with 1000 used pixels and an underlying lane from 100 to 300: rotated LeftCam is
        /// 1000 - 300 = 700 and RightCam is 1000 - 100 = 900, and setting LeftCam to 650 writes 350
        /// to the underlying RightCam.
        /// </summary>
        public int LeftCam
        {
            get => m_Rotate ? Settings.StripeWidthTotalNumberOfUsedPixels - m_Lane.RightCam : m_Lane.LeftCam;
            set
            {
                if (m_Rotate)
                {
                    value = Settings.StripeWidthTotalNumberOfUsedPixels - value;
                    m_Lane.RightCam = value;
                }
                else
                    m_Lane.LeftCam = value;
            }
        }

        public int RightCam
        {
            get => m_Rotate ? Settings.StripeWidthTotalNumberOfUsedPixels - m_Lane.LeftCam : m_Lane.RightCam;
            set
            {
                if (m_Rotate)
                {
                    value = Settings.StripeWidthTotalNumberOfUsedPixels - value;
                    m_Lane.LeftCam = value;
                }
                else
                    m_Lane.RightCam = value;
            }
        }
        /// <summary>
        /// The setter converts the undistorted value back to distorted pixels and assigns it
        /// through LeftCam, so rotation applies too. A value equal to the current rounded reading
        /// leaves the lane untouched.
        /// </summary>
        public int UndistortedLeftCam
        {
            get => (int)Math.Round(DistortionService.Undistort(LeftCam));
            set
            {
                if (value != UndistortedLeftCam)
                {
                    var valueRight = (int)Math.Round(DistortionService.Distort(value));
                    LeftCam = valueRight;
                }
            }
        }
        public int UndistortedRightCam
        {
            get => (int)Math.Round(DistortionService.Undistort(RightCam));
            set
            {
                if (value != UndistortedRightCam)
                {
                    var valueRight = (int)Math.Round(DistortionService.Distort(value));
                    RightCam = valueRight;
                }
            }
        }

        /// <summary>
        /// Taken from the two separately rounded edges, so it can differ by one from the rounded
        /// undistorted width.
        /// </summary>
        public int UndistortedWidthCam => UndistortedRightCam - UndistortedLeftCam;
        public int LeftScreen
        {
            get => m_Rotate ? Settings.UserControlWindowWidth - m_Lane.RightScreen : m_Lane.LeftScreen;
            set
            {
                // The value is clamped to 0..UserControlWindowWidth before mirroring, so the
                // stored edge also stays in that range.
                if (value > Settings.UserControlWindowWidth)
                    value = Settings.UserControlWindowWidth;
                if (value < 0)
                    value = 0;
                if (m_Rotate)
                {
                    value = Settings.UserControlWindowWidth - value;
                    m_Lane.RightScreen = value;
                }
                else
                    m_Lane.LeftScreen = value;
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
                if (m_Rotate)
                {
                    value = Settings.UserControlWindowWidth - value;
                    m_Lane.LeftScreen = value;
                }
                else
                    m_Lane.RightScreen = value;
            }
        }

        /// <summary>
        /// The millimetre edges are swapped, not mirrored, when m_Rotate equals EquallyOriented,
        /// that is when the lane is rotated with equal orientation or unrotated without it.
        /// </summary>
        public double LeftMM => (m_Rotate ^ !DistortionService.EquallyOriented) ? m_Lane.RightMM : m_Lane.LeftMM;
        public double RightMM => (m_Rotate ^ !DistortionService.EquallyOriented) ? m_Lane.LeftMM : m_Lane.RightMM;
        public void MoveAllLanesMM(double distance)
        {
            m_Lane.MoveAllLanesMM(distance);
        }

        public int WidthScreen => m_Lane.WidthScreen;

        public void Remove(int dividerIndex)
        {
            m_Lane.Remove(dividerIndex, m_Rotate);
        }
        private ILaneDividerSettings Settings => m_Lane.Settings;
        /// <summary>
        /// Looked up from the registry on every access, and the as cast yields null if the
        /// registered service is not an IDistortionService.
        /// </summary>
        private static IDistortionService DistortionService => ServiceExtensions.Services[ServiceType.DistortionService] as IDistortionService;
    }
}

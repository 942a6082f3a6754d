/*
 * Holds a fixed copy of a lane's values for later comparison. Only left edges and widths are
 * stored, each right edge is recomputed as left plus width, and Enabled cannot be changed
 * afterwards.
 */
using System;
using TubeContracts.Inspection;

namespace JalbeNix.Lanes
{
    internal class SnapshotLane : IWebLane, ILane
    {
        private readonly bool m_Enabled;
        public double LeftMM { get; private set; }
        public double RightMM => LeftMM + WidthMM;
        public double WidthMM { get; private set; }
        public int Index { get; private set; }
        public int LeftCam { get; private set; }
        public int RightCam => LeftCam + WidthCam;
        public int WidthCam { get; private set; }
        public int UndistortedLeftCam { get; private set; }
        public int UndistortedRightCam => UndistortedLeftCam + UndistortedWidthCam;
        public int UndistortedWidthCam { get; private set; }
        public int LeftScreen { get; private set; }
        public int RightScreen => LeftScreen + WidthScreen;
        public int WidthScreen { get; private set; }
        /// <summary>
        /// Setting Enabled throws NotSupportedException, so the copy cannot be switched on or off.
        /// </summary>
        public bool Enabled { get => m_Enabled; set => throw new NotSupportedException(); }

        public SnapshotLane(IWebLane other)
        {
            LeftMM = other.LeftMM;
            WidthMM = other.WidthMM;
            LeftCam = other.LeftCam;
            WidthCam = other.WidthCam;
            LeftScreen = other.LeftScreen;
            WidthScreen = other.WidthScreen;
            UndistortedLeftCam = other.UndistortedLeftCam;
            UndistortedWidthCam = other.UndistortedWidthCam;
            Index = other.Index;
            m_Enabled = other.Enabled;
        }

        /// <summary>
        /// An ILane source has no millimetre values, so LeftMM and WidthMM stay 0 and RightMM reads
        /// 0.
        /// </summary>
        public SnapshotLane(ILane other)
        {
            LeftCam = other.LeftCam;
            WidthCam = other.WidthCam;
            UndistortedLeftCam = other.UndistortedLeftCam;
            UndistortedWidthCam = other.UndistortedWidthCam;
            LeftScreen = other.LeftScreen;
            WidthScreen = other.WidthScreen;
            Index = other.Index;
            m_Enabled = other.Enabled;
        }
    }
}

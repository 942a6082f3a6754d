/*
 * Holds one calibration position for a traversing camera. The X and Y positions, X offset and step
 * count belong to each instance and are serialized with it. The Y offset is read from and written
 * to a shared settings object, so every instance sees the same value. CorrectedXPosition, IsEmpty
 * and the copy and compare methods are all built from these values.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Brilato.Core
{
    public class nqTraversingCameraCalibrationPosition
    {
        private int xPosition;
        private int yPosition;
        private int xOffset;

        public int XPosition
        {
            get => xPosition;
            set
            {
                if (xPosition != value)
                {
                    xPosition = value;
				}
			}
		}

		public int YPosition
        {
            get => yPosition;
            set
            {
                if (yPosition != value)
                {
                    yPosition = value;
				}
			}
		}

		public int XOffset
        {
            get => xOffset;
            set
            {
                if (xOffset != value)
                {
                    xOffset = value;
				}
			}
		}

		public nqTraversingCameraCalibrationPosition()
        {
        }

        /// <summary>
        /// Excluded from serialization because the value lives in the registered settings object
        /// rather than in this position; a write through any instance is seen by all instances at
        /// once.
        /// </summary>
        [XmlIgnore]   
		public  int YOffset
		{
			get => TraversingCameraCalibrationPositions.YOffset;
			set
			{
				if (TraversingCameraCalibrationPositions.YOffset != value)
				{
					TraversingCameraCalibrationPositions.YOffset = value;
				}
			}
		}

		[Browsable(false)]
		public int CorrectedXPosition
		{
			// Example: XPosition 120 with XOffset -5 gives a corrected position of 115.
			get => xPosition + XOffset;
		}

		[Browsable(false)]
		public int XTraverse_steps { get; set; }

		[XmlIgnore]
		[Browsable(false)]
		public bool IsEmpty
		{
			// YOffset is not part of the test because it is shared and not owned by this position,
			// so a position counts as empty whatever the shared Y offset is.
			get => XTraverse_steps == 0 && XPosition == 0 && YPosition == 0 && XOffset == 0;
		}

		/// <summary>
		/// Copies only the per-instance values and throws on null; YOffset needs no copying because
		/// source and target read the same shared setting.
		/// </summary>
		public void CopyFromOther(nqTraversingCameraCalibrationPosition other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            XTraverse_steps = other.XTraverse_steps;
            XPosition = other.XPosition;
            YPosition = other.YPosition;
            XOffset = other.XOffset;
        }
        public bool HasEqualValues(nqTraversingCameraCalibrationPosition other)
        {
            if (other == null)
            {
                return false;
            }
            
            return XTraverse_steps == other.XTraverse_steps &&
                   xPosition == other.xPosition &&
                   yPosition == other.yPosition &&
                   xOffset == other.xOffset &&
                   YOffset == other.YOffset;
        }

        public nqTraversingCameraCalibrationPosition Copy()
        {
            nqTraversingCameraCalibrationPosition newPosition = new nqTraversingCameraCalibrationPosition();
            newPosition.CopyFromOther(this);

            return newPosition;
        }

		/// <summary>
		/// The setting is looked up in the registry on every access rather than cached, so a
		/// replaced settings object is picked up on the next read or write of YOffset.
		/// </summary>
		private static Brilato.Core.InspectionConfig.TraversingCameraCalibrationPositions TraversingCameraCalibrationPositions
		{
			get => JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.nqBLSX502TraversingCameraCalibrationPositions] as Brilato.Core.InspectionConfig.TraversingCameraCalibrationPositions;
		}
	}
}

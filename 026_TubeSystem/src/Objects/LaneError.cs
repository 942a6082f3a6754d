using System.IO;
using TubeContracts.Inspection;
using TubeStorage.Binary;

namespace TubeSystem.Objects
{
    /// <summary>
    /// A defect recorded on a lane at a repeat position; Accepted marks it as taught or released by
    /// the operator.
    /// </summary>
    public class LaneError : IBinaryAccess, IAssignable
    {
        public int Lane;
        public double DefectPosition;
        public InspectionDefectType DefectType;
        public uint LaneMask;
        public bool Accepted;

        public LaneError() { }

        public LaneError(int lane, double defectPosition, InspectionDefectType defectType, uint laneMask)
        {
            Lane = lane;
            DefectPosition = defectPosition;
            DefectType = defectType;
            LaneMask = laneMask;
        }

        /// <summary>
        /// Mirrors the position around maximum and the lane within the lane count, as for a roll
        /// read in the other direction.
        /// </summary>
        public void Invert(double maximum, int lanes)
        {
            DefectPosition = maximum - DefectPosition;
            if (lanes > 0)
                Lane = lanes - Lane - 1;
        }

        public void AssignFrom(IAssignable from)
        {
            var source = (LaneError)from;
            Lane = source.Lane;
            DefectPosition = source.DefectPosition;
            DefectType = source.DefectType;
            LaneMask = source.LaneMask;
            Accepted = source.Accepted;
        }

        public int BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            Lane = reader.ReadInt32();
            DefectPosition = reader.ReadDouble();
            DefectType = (InspectionDefectType)reader.ReadInt16();
            LaneMask = reader.ReadUInt32();
            Accepted = reader.ReadBoolean();
            return StorageSize;
        }

        public int BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            writer.Write(Lane);
            writer.Write(DefectPosition);
            writer.Write((short)DefectType);
            writer.Write(LaneMask);
            writer.Write(Accepted);
            return StorageSize;
        }

        public short Version { get => 0; set { } }

        public bool IsFixedSize => true;

        public int StorageSize => 4 + 8 + 2 + 4 + 1;
    }
}

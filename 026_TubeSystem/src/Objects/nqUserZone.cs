/*
 * Adds a lane range and a whole-web flag to the start and stop positions of its base. In the
 * binary form, these fields follow the base fields as two Int32 values and a Boolean, which grows
 * StorageSize by 4 + 4 + 1 = 9 bytes.
 */
using System.IO;
using TubeStorage.Binary;

namespace TubeSystem.Objects
{
    /// <summary>
    /// A zone the operator marked on the roll: a position range over a lane range, or over the whole
    /// web.
    /// </summary>
    public class nqUserZone : nqWasteStartStop, IAssignable
    {
        public nqUserZone() { }

        public nqUserZone(double startPosition, double stopPosition)
        {
            Start = startPosition;
            Stop = stopPosition;
        }

        public int LaneStart { get; set; }

        public int LaneStop { get; set; }

        public bool IsWebZone { get; set; }

        /// <summary>One bit per lane from LaneStart to LaneStop.</summary>
        public uint LaneMask
        {
            get
            {
                uint mask = 0;
                // Lanes count from 0, and only lanes 0 to 31 fit the mask. For example, LaneStart
                // 2 and LaneStop 4 set bits 2, 3 and 4, giving 0x1C. A LaneStop below LaneStart
                // gives 0.
                for (int i = LaneStart; i <= LaneStop && i < 32; i++)
                    mask |= 1u << i;
                return mask;
            }
        }

        public override void AssignFrom(IAssignable from)
        {
            base.AssignFrom(from);
            // IsWebZone is taken only when the source is also a zone; any other source gives the
            // base fields alone.
            if (from is nqUserZone zone)
                IsWebZone = zone.IsWebZone;
        }

        public override int BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            base.BinaryRead(io, reader, aObjectVersion);
            // These are read in the order BinaryWrite writes them, after the base fields. The
            // method returns the fixed StorageSize, not a count of the bytes read.
            LaneStart = reader.ReadInt32();
            LaneStop = reader.ReadInt32();
            IsWebZone = reader.ReadBoolean();
            return StorageSize;
        }

        public override int BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            base.BinaryWrite(io, writer);
            writer.Write(LaneStart);
            writer.Write(LaneStop);
            writer.Write(IsWebZone);
            return StorageSize;
        }

        public override int StorageSize => base.StorageSize + 2 * sizeof(int) + sizeof(bool);
    }
}

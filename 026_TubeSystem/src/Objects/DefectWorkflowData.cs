/*
 * Holds the operator's per-lane decisions (an nqLaneState array sized by the lane count) and a
 * list of hand-marked waste zones. BinaryWrite stores the array length, then each state as an
 * Int32, then the waste zone list through io. BinaryRead expects that same order and replaces both
 * members. Both methods return -1 instead of a byte count.
 */
using System.IO;
using TubeStorage.Binary;

namespace TubeSystem.Objects
{
    /// <summary>
    /// What the operator decided on a roll: the state of each lane and the waste zones marked by hand.
    /// </summary>
    public class DefectWorkflowData : IBinaryAccess
    {
        public DefectWorkflowData() : this(0) { }

        public DefectWorkflowData(int lanes)
        {
            UserLaneState = new nqLaneState[lanes];
        }

        public nqLaneState[] UserLaneState { get; private set; }

        public nqListUserWasteZone UserWasteZoneCollection { get; private set; } = new nqListUserWasteZone(100, 0);

        public void Clear()
        {
            // A new array of the same length: every lane goes back to the enum's default state,
            // and the lane count survives the clear.
            UserLaneState = new nqLaneState[UserLaneState.Length];
            UserWasteZoneCollection.Clear();
        }

        public int BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            // The lane count comes from the stream, so reading can resize the array.
            UserLaneState = new nqLaneState[reader.ReadInt32()];
            for (int i = 0; i < UserLaneState.Length; i++)
                UserLaneState[i] = (nqLaneState)reader.ReadInt32();
            UserWasteZoneCollection = io.BinaryRead(reader);
            return -1;
        }

        public int BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            writer.Write(UserLaneState.Length);
            foreach (var state in UserLaneState)
                writer.Write((int)state);
            io.BinaryWrite(writer, UserWasteZoneCollection);
            return -1;
        }

        public short Version { get => 0; set { } }

        public bool IsFixedSize => false;

        public int StorageSize => -1;
    }
}

/*
 * Holds one start/stop position pair, copied with AssignFrom and stored as a fixed-size binary
 * record of two doubles.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.IO;
using AuxiliaryFunctions;
using System.Windows.Forms;

using TubeStorage.Binary;

namespace TubeSystem.Objects
{
	[Serializable, DataContract]
	public class nqLaneDisabledStartStop : IBinaryAccess, IAssignable
    {
        private short _version = 0;
        /// <summary>
        /// 16 bytes: the two 8-byte doubles that BinaryWrite writes.
        /// </summary>
        private int _storageSize = 16;

		[DataMember]
        public double Start, Stop;

        public void AssignFrom(IAssignable from)
        {
            // The cast throws InvalidCastException when from is any other IAssignable type.
            var value = (nqLaneDisabledStartStop)from;

            Start = value.Start;
            Stop = value.Stop;
        }

        int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            // Start is read before Stop to match the order BinaryWrite uses.
            Start = reader.ReadDouble();
            Stop = reader.ReadDouble();

            return this._storageSize;
        }

        int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            writer.Write(Start);
            writer.Write(Stop);

            return this._storageSize;
        }

        short IBinaryBase.Version { get { return this._version; } set { } }
        bool IBinaryBase.IsFixedSize { get { return true; } }
        int IBinaryBase.StorageSize { get { return this._storageSize; } }
    }
}
